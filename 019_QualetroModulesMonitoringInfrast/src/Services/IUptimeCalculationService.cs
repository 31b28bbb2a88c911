/*
 * Contract for computing uptime statistics of one monitor, found by id, as an UptimeStatsDto.
 */
using System.Threading.Tasks;
using System.Threading;
using Qualetro.Modules.Monitoring.Contracts.Dtos;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public interface IUptimeCalculationService
{
    Task<UptimeStatsDto> CalculateAsync(long monitorId, CancellationToken ct = default);
}
