/*
 * Fetches one alert policy by public ID within an organization, together with its rules, and
 * returns it as a DTO with the number of its live assignments. A policy that is missing,
 * soft-deleted or owned by another organization raises NotFoundException with the
 * ALERT_POLICY_NOT_FOUND code.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Queries.GetAlertPolicy;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class GetAlertPolicyQueryHandler : ICommandHandler<GetAlertPolicyQuery, AlertPolicyDto>
{
    private readonly MonitoringDbContext _dbContext;

    public GetAlertPolicyQueryHandler(MonitoringDbContext dbContext) => _dbContext = dbContext;

    public async Task<AlertPolicyDto> Handle(GetAlertPolicyQuery request, CancellationToken cancellationToken)
    {
        var policy = await _dbContext.AlertPolicies
            .AsNoTracking()
            .Include(p => p.Rules)
            .FirstOrDefaultAsync(p => p.PublicId == request.PolicyPublicId
                && p.OrganizationId == request.OrganizationId
                && !p.IsDeleted, cancellationToken);

        // The organization filter makes another tenant's policy look the same as a missing one.
        if (policy is null)
            throw new NotFoundException("Alert policy not found.", "ALERT_POLICY_NOT_FOUND");

        // This is a separate count query, so assignments are not loaded. It uses the internal
        // policy Id and skips soft-deleted assignments.
        var assignmentCount = await _dbContext.AlertPolicyAssignments
            .CountAsync(a => a.AlertPolicyId == policy.Id && !a.IsDeleted, cancellationToken);

        return policy.ToDto(assignmentCount);
    }
}
