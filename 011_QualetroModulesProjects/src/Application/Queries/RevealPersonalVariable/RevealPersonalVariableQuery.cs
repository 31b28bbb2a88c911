using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Queries.RevealPersonalVariable;

/// <summary>
/// Reveal user-scope variable's plaintext. Gates: org membership + project access.
/// </summary>
[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record RevealPersonalVariableQuery(
    Guid ProjectPublicId,
    Guid EnvironmentPublicId,
    Guid VariablePublicId,
    long UserId) : IQuery<RevealedVariableDto>, IProjectScoped;
