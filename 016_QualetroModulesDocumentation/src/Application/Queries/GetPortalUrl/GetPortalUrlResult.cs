namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalUrl;

/// <summary>
/// Result returned from GetPortalUrl query.
/// Contains the portal's public URL and custom domain information.
/// </summary>
public record GetPortalUrlResult(
    string PublicUrl,
    string? CustomDomain,
    string CustomDomainStatus,
    string? DnsVerificationToken,
    string? DnsVerificationError);
