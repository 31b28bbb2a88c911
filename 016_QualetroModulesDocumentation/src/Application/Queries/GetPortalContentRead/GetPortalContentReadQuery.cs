using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalContentRead;

/// <summary>
/// Reads the unified documentation CONTENT model — the single shared
/// backend read that feeds every surface (live portal site, portal API).
/// Unlike the *Pages projection (public + Published only) and admin-only
/// GetDocumentationVersionContentBundle, this serves reader surfaces:
///   - a PUBLISHED+PUBLIC version's content to anyone,
///   - an unpublished (draft/IR) version ONLY behind the unguessable,
///     time-limited preview token (the exact same gate as /api/portal/preview).
/// DocumentationPublicId + DocVersionPublicId are PUBLIC ROUTING IDs,
/// never DB Guids. Default credential policy refuses anonymous —
/// the preview-token path is the one deliberately unguessable exception.
/// </summary>
[AllowAnonymousRequest("E117/E127 portal content read-model: published+public (and archived+public E119 copies) for anyone; unpublished content only behind the unguessable time-limited preview token (same gate as /api/portal/preview).")]
public record GetPortalContentReadQuery(
    Guid DocumentationPublicId,
    Guid? DocVersionPublicId = null,
    string? PreviewToken = null) : IQuery<PortalContentReadDto>;
