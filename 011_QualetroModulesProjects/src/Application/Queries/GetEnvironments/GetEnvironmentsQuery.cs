/*
 * Asks for a project's environments as a read-only list, which requires organization membership
 * and the Viewer role on that project.
 */
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Queries.GetEnvironments;

[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetEnvironmentsQuery(Guid ProjectPublicId, long UserId)
    : IQuery<IReadOnlyList<EnvironmentDto>>, IProjectScoped;
