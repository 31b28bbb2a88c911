using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetDocumentationBySlug;

/// <summary>
/// Retrieves published API documentation by its public slug (no authentication required).
/// Used by the public docs portal.
/// </summary>
[AllowAnonymousRequest(
    "Public docs portal: published+public documentation resolved by public slug."
)]
public record GetDocumentationBySlugQuery(string PublicSlug, string VersionNumber)
    : IQuery<DocumentationDto>;
