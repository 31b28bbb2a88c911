using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.UnassignAlertPolicy;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Soft-deletes one policy assignment of the caller's organization.
/// </summary>
public class UnassignAlertPolicyCommandHandler : ICommandHandler<UnassignAlertPolicyCommand>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly IAlertPolicyResolutionService _policyResolutionService;

    public UnassignAlertPolicyCommandHandler(
        MonitoringDbContext dbContext,
        IAlertPolicyResolutionService policyResolutionService)
    {
        _dbContext = dbContext;
        _policyResolutionService = policyResolutionService;
    }

    public async Task Handle(UnassignAlertPolicyCommand request, CancellationToken cancellationToken)
    {
        var assignment = await _dbContext.AlertPolicyAssignments
            .FirstOrDefaultAsync(a => a.PublicId == request.AssignmentPublicId
                && a.OrganizationId == request.OrganizationId
                && !a.IsDeleted, cancellationToken);

        // An assignment of another organization or one already removed gives the same not-found
        // error.
        if (assignment == null)
            throw new NotFoundException("Alert policy assignment not found.", "ALERT_POLICY_ASSIGNMENT_NOT_FOUND");

        assignment.Delete();
        await _dbContext.SaveChangesAsync(cancellationToken);

        // A monitor-scoped assignment changes that monitor's effective policy, so its cached
        // resolution is dropped.
        if (assignment.MonitorId.HasValue)
            await _policyResolutionService.InvalidateCacheAsync(assignment.MonitorId.Value, cancellationToken);
    }
}
