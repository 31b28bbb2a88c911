using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.ApiDesign.Application.Commands.RetireDeprecation;

/// <summary>
///     Retires a deprecation plan.
///     Guarded by an explicit confirmation flag when active consumers are tracked.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record RetireDeprecationCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid DeprecationPlanPublicId,
    long ModifierUserId,
    bool ConfirmActiveConsumers = false) : Shared.CQRS.ICommand, IProjectScoped;
