using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Queries.ResolveVariables;

/// <summary>
/// Query to resolve all variables for an environment.
/// </summary>
[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record ResolveVariablesQuery(
    Guid ProjectPublicId,
    Guid EnvironmentPublicId,
    long UserId
) : IQuery<ResolvedVariableSetDto>, IProjectScoped;
