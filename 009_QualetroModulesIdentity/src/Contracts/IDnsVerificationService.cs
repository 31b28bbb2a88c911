namespace Qualetro.Modules.Identity.Contracts;

/// <summary>
/// Verifies domain ownership via DNS TXT record lookup.
/// </summary>
public interface IDnsVerificationService
{
    /// <summary>
    /// Returns true if the domain's TXT records contain the expected verification token.
    /// </summary>
    Task<bool> VerifyTxtRecordAsync(string domain, string expectedToken, CancellationToken cancellationToken = default);
}
