using Qualetro.Shared.Authorization;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.EnableDriftWatch;

// ─── Command ─────────────────────────────────────────────────────────────────

/// <summary>
/// Enables drift detection for an imported API specification.
/// Returns the watch view.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccess]
public record EnableDriftWatchCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EnvironmentPublicId,
    string SchemaMode,
    string AlertSharpness,
    long CreatorUserId) : ICommand<DriftWatchResultDto>, IProjectScoped;
