/*
 * A query record reading one folder of a spec by its public ID, returning a FolderDto and carrying
 * the requesting user's ID.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetFolderById;

/// <summary>
/// Requires specs:read and the Viewer project role, like the other spec read queries.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetFolderByIdQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid FolderPublicId,
    long UserId) : IQuery<FolderDto>, IProjectScoped;
