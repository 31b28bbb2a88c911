using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Queries.RevealEnvironmentVariable;

/// <summary>
/// Query to reveal the value of an environment variable.
/// Requires organization membership and viewer access to the project.
/// </summary>
[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record RevealEnvironmentVariableQuery(
    Guid ProjectPublicId,
    Guid EnvironmentPublicId,
    Guid VariablePublicId,
    long UserId
) : IQuery<RevealedVariableDto>, IProjectScoped;
