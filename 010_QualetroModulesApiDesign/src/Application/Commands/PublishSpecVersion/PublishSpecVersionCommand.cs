/*
 * Carries a request to publish one spec version to a chosen target; unlike the promote command, it
 * declares no result type.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.PublishSpecVersion;

/// <summary>
/// ImpactAcknowledged defaults to false, and ExpectedRowVersion defaults to null, so callers that
/// omit it supply no expected row version.
/// </summary>
[RequirePermission("specs:publish")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record PublishSpecVersionCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    PublishTarget PublishTarget,
    long ModifierUserId,
    bool ImpactAcknowledged = false,
    byte[]? ExpectedRowVersion = null) : ICommand, IProjectScoped;
