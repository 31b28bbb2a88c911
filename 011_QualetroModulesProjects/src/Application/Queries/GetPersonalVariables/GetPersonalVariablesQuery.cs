/*
 * Query record for one user's personal variables in a project environment, with both addressed by
 * public GUIDs.
 */
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Queries.GetPersonalVariables;

/// <summary>
/// Declares two requirements together: org membership and at least Viewer project access.
/// </summary>
[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetPersonalVariablesQuery(
    Guid ProjectPublicId,
    Guid EnvironmentPublicId,
    long UserId) : IQuery<IReadOnlyList<PersonalVariableDto>>, IProjectScoped;
