using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetEffectivePolicy;

/// <summary>
/// Returns the merged policy that applies to a given Monitor.
/// </summary>
[RequirePermission("monitoring:read")]
[RequireProjectAccessVia(ProjectScopedResource.Monitor, "MonitorPublicId")]
public record GetEffectivePolicyQuery(
    long OrganizationId,
    Guid MonitorPublicId)
    : ICommand<EffectivePolicyDto>;
