using MediatR;

using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;


namespace Qualetro.Modules.ApiDesign.Application.Commands.PromoteSpecVersion;

/// <summary>
/// Authority-free promotion (doc 17). Routed EXCLUSIVELY by gateway deployment and
/// the scheduled-release job through <c>ISystemMediator.DispatchAsync</c> for the
/// <c>[SystemRequest]</c> whitelist — never a public route / reachable MediatR
/// pipeline; the guard denies direct dispatch + self-issued tokens. ALL arguments
/// are server-derived (platform-role scan / APP_BASE_URL / gateway env-config /
/// job export).
/// </summary>
[SystemRequest("Scheduled release / gateway deployment: runs under Hangfire without a user principal. All arguments are server-derived; never exposed over HTTP.")]
public record PromoteSpecVersionSystemCommand(
    long                   OrganizationId,
    Guid                   ProjectPublicId,
    Guid                   SpecPublicId,
    Guid                   VersionPublicId,
    Guid                   EnvironmentPublicId,
    PinSource              Source,
    long?                  ActorUserId,
    PublishTarget          PublishTarget       = PublishTarget.Internal,
    bool                   ImpactAcknowledged  = false
) : ICommand<PromotionResultDto>;
