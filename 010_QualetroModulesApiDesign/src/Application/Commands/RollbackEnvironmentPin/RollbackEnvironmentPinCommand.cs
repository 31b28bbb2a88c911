using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.ApiDesign.Application.Commands.RollbackEnvironmentPin;

/// <summary>
/// Rolls an environment pin back to a previously deployed version.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(Shared.Authorization.TeamProjectRole.Editor)]
public record RollbackEnvironmentPinCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EnvironmentPublicId,
    long OrganizationId,
    long ActorUserId) : Shared.CQRS.ICommand<PromotionResultDto>, IProjectScoped;
