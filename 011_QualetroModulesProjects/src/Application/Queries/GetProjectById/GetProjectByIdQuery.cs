/*
 * Query record fetching one project's detail by its public GUID for a given user, returning
 * ProjectDetailDto.
 */
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Queries.GetProjectById;

[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetProjectByIdQuery(Guid ProjectPublicId, long UserId) : IQuery<ProjectDetailDto>, IProjectScoped;
