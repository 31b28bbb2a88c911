namespace Qualetro.Modules.Documentation.Application.Queries.CheckCustomDomainStatus;

/// <summary>
/// DTO returning the current verified/pending status of a custom domain.
/// </summary>
public record CheckCustomDomainStatusResult(
    Guid DocumentationPublicId,
    string CustomDomain,
    string Status,
    string VerificationToken,
    DateTime? LastVerifiedAt);
