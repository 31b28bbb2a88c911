using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.SetEnvironmentReadOnly;

/// <summary>
/// Needs only project Editor role, but the permission is the organisation's governance key rather
/// than projects write. IsReadOnly both locks and unlocks.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission(Permissions.OrgManageGovernance)]
public record SetEnvironmentReadOnlyCommand(
    Guid ProjectPublicId,
    Guid EnvironmentPublicId,
    bool IsReadOnly,
    long UserId) : ICommand, IProjectScoped;
