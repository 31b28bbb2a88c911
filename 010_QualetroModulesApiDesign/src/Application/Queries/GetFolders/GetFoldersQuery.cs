/*
 * Requests the folder list of one spec within an organization and project on behalf of a user,
 * answered with a FolderListDto.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetFolders;

/// <summary>
/// VersionPublicId must always be passed, though it may be null, while BranchPublicId may be left
/// out and then is null.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetFoldersQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId,
    long UserId,
    Guid? BranchPublicId = null
) : IQuery<FolderListDto>, IProjectScoped;
