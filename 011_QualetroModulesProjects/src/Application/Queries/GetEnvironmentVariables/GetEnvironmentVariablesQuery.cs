/*
 * Asks for the variables of one environment in a project, which requires organization membership
 * and the Viewer role on that project.
 */
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Queries.GetEnvironmentVariables;

[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetEnvironmentVariablesQuery(
    Guid ProjectPublicId,
    Guid EnvironmentPublicId,
    long UserId,
    bool IncludeSecrets = false,
    bool InjectBaseUrl = false
) : IQuery<IReadOnlyList<EnvironmentVariableDto>>, IProjectScoped;
