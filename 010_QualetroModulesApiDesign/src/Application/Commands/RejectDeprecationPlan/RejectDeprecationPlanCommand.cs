namespace Qualetro.Modules.ApiDesign.Application.Commands.RejectDeprecationPlan;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

/// <summary>
/// Rejecting requires "specs:publish" rather than "specs:write", with Editor project access; the
/// rejector's comment travels with the command.
/// </summary>
[RequirePermission("specs:publish")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record RejectDeprecationPlanCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid DeprecationPlanPublicId,
    string Comment,
    long RejectorUserId) : ICommand, IProjectScoped;
