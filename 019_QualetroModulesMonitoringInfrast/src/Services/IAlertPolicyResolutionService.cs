/*
 * Declares how to get a monitor's effective alert policy by monitor id and how to invalidate that
 * monitor's cached policy.
 */
using Qualetro.Modules.Monitoring.Contracts.Dtos;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public interface IAlertPolicyResolutionService
{
    Task<EffectivePolicyDto> GetEffectivePolicyAsync(
        long monitorId,
        CancellationToken ct = default);

    Task InvalidateCacheAsync(
        long monitorId,
        CancellationToken ct = default);
}
