/*
 * Describes a request to remove one branding asset, chosen by Kind, from a documentation inside a
 * project, on behalf of UserId.
 */
using Qualetro.Modules.Documentation.Application.Commands.UploadBrandingAsset;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.DeleteBrandingAsset;

/// <summary>
/// Declares the portal-management permission rather than docs:write, which the folder, page and
/// snippet deletes declare.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record DeleteBrandingAssetCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    BrandingAssetKind Kind,
    long UserId
) : ICommand, IProjectScoped;
