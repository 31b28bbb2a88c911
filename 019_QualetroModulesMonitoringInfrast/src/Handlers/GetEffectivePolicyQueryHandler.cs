/*
 * Works out which alert policy applies to one monitor. The monitor is looked up by public ID
 * within the organization, and only its internal Id and UseCustomAlerts flag are read. Monitors
 * with custom alerts get a fixed "custom" result with no policy and no rules. All others are
 * passed to IAlertPolicyResolutionService by internal ID, and its result is returned unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Queries.GetEffectivePolicy;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class GetEffectivePolicyQueryHandler : ICommandHandler<GetEffectivePolicyQuery, EffectivePolicyDto>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly IAlertPolicyResolutionService _resolutionService;

    public GetEffectivePolicyQueryHandler(
        MonitoringDbContext dbContext,
        IAlertPolicyResolutionService resolutionService)
    {
        _dbContext = dbContext;
        _resolutionService = resolutionService;
    }

    public async Task<EffectivePolicyDto> Handle(GetEffectivePolicyQuery request, CancellationToken cancellationToken)
    {
        // The projection reads only the two columns the decision needs, not the whole monitor
        // entity.
        var monitor = await _dbContext.Monitors
            .AsNoTracking()
            .Where(m => m.PublicId == request.MonitorPublicId
                && m.OrganizationId == request.OrganizationId
                && !m.IsDeleted)
            .Select(m => new { m.Id, m.UseCustomAlerts })
            .FirstOrDefaultAsync(cancellationToken);

        if (monitor is null)
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        // Custom alerts bypass policy resolution entirely. The two nulls carry no policy
        // reference, and the rule list is empty rather than null.
        if (monitor.UseCustomAlerts)
        {
            return new EffectivePolicyDto(
                null, null, "custom",
                Array.Empty<AlertPolicyRuleDto>());
        }

        // The resolution service takes the internal monitor Id, which is why the lookup above
        // projects Id as well as the flag.
        return await _resolutionService.GetEffectivePolicyAsync(monitor.Id, cancellationToken);
    }
}
