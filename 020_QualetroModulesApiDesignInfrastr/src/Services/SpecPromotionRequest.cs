using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// One inbound promotion intent.
/// </summary>
public sealed record SpecPromotionRequest(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid EnvironmentPublicId,
    PinSource Source,
    long? ActorUserId,
    PublishTarget PublishTarget = PublishTarget.Internal,
    bool ImpactAcknowledged = false,
    bool EnforceFreezePermission = true);
