/*
 * Message for approving one deprecation plan of a spec in a project, identified by public ids plus
 * the approving user's id, yielding a DeprecationPlanDto.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateDeprecationPlan;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ApproveDeprecationPlan;

/// <summary>
/// Approval is tagged with the publish permission, not write, alongside the Editor project role.
/// </summary>
[RequirePermission("specs:publish")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ApproveDeprecationPlanCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid DeprecationPlanPublicId,
    long ApproverUserId) : ICommand<DeprecationPlanDto>, IProjectScoped;
