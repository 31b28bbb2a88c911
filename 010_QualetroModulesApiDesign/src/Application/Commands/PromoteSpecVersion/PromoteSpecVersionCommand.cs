/*
 * Carries a request to promote one spec version into an environment, as a command whose result is
 * a PromotionResultDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.PromoteSpecVersion;

/// <summary>
/// The attributes ask for the specs:write permission and the Editor project role; callers that omit
/// the last three arguments get a manual, internal-target promotion with ImpactAcknowledged false.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record PromoteSpecVersionCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid EnvironmentPublicId,
    long OrganizationId,
    long ActorUserId,
    PinSource Source = PinSource.Manual,
    PublishTarget PublishTarget = PublishTarget.Internal,
    bool ImpactAcknowledged = false) : ICommand<PromotionResultDto>, IProjectScoped;
