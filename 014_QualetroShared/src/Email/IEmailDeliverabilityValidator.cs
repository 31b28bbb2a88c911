namespace Qualetro.Shared.Email;

/// <summary>
/// Checks that an email address's domain can receive mail.
/// </summary>
public interface IEmailDeliverabilityValidator
{
    /// <summary>
    /// False for a malformed address or a domain confirmed not to exist or to have no MX/A/AAAA
    /// records; true otherwise, including when DNS cannot answer (fail-open).
    /// </summary>
    Task<bool> HasDeliverableDomainAsync(string email, CancellationToken cancellationToken = default);
}
