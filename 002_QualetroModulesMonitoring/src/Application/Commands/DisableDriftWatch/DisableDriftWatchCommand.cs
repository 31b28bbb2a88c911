using Qualetro.Shared.Authorization;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.DisableDriftWatch;

// ─── Command ─────────────────────────────────────────────────────────────────

/// <summary>
/// Disables drift detection for an API specification.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccess]
public record DisableDriftWatchCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EnvironmentPublicId,
    long ActorUserId) : ICommand<DriftWatchDisableResultDto>, IProjectScoped;
