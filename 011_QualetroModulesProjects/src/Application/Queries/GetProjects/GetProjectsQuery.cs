/*
 * Query record listing an organization's projects for a user as ProjectDto items.
 */
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Queries.GetProjects;

[RequirePermission("projects:read")]
public record GetProjectsQuery(long OrganizationId, long UserId, int Skip = 0, int Take = 50)
    : IQuery<IReadOnlyList<ProjectDto>>;
