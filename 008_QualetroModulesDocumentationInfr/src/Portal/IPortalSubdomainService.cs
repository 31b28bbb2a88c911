namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Service for portal subdomain validation, allocation, and availability checking.
/// </summary>
public interface IPortalSubdomainService
{
	/// <summary>
	/// Validate subdomain format and reserved word check.
	/// </summary>
	string ValidateAndNormalize(string input);

	/// <summary>
	/// Check uniqueness against all Documentation.PortalSubdomain values.
	/// </summary>
	Task<bool> IsAvailableAsync(string subdomain, long excludeDocumentationId, CancellationToken ct = default);

	/// <summary>
	/// Generate unique default subdomain from project + org slugs.
	/// </summary>
	Task<string> AllocateDefaultAsync(string projectSlug, string orgSlug, long documentationId, CancellationToken ct = default);
}
