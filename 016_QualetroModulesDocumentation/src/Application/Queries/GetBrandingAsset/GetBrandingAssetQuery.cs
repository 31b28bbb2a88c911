using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Documentation.Application.Commands.UploadBrandingAsset;

namespace Qualetro.Modules.Documentation.Application.Queries.GetBrandingAsset;

/// <summary>
/// Streams the raw bytes of one branding asset (logo or favicon) of the
/// given documentation. Viewer-level authorization.
/// </summary>
[RequirePermission("docs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetBrandingAssetQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    BrandingAssetKind Kind) : IQuery<BrandingAssetDownloadDto>, IProjectScoped;

/// <summary>
/// Pair of (raw content stream, MIME type).
/// </summary>
public record BrandingAssetDownloadDto(Stream Content, string ContentType);
