using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.UpdatePersonalVariable;

/// <summary>
/// Edits value, description, and is-secret toggle of an existing personal variable.
/// </summary>
[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdatePersonalVariableCommand(
    Guid VariablePublicId,
    string? Value,
    bool IsSecret,
    string? Description,
    Guid ProjectPublicId,
    long UserId) : ICommand<PersonalVariableDto>, IProjectScoped;
