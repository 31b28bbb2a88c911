/*
 * Soft-removes an organization's alert policy. It finds the policy by public id within the
 * requesting organization and refuses default policies. It then calls Delete on the policy and on
 * each of its assignments not already flagged deleted, and saves all of these changes with one
 * SaveChangesAsync call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.DeleteAlertPolicy;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class DeleteAlertPolicyCommandHandler : ICommandHandler<DeleteAlertPolicyCommand>
{
    private readonly MonitoringDbContext _dbContext;

    public DeleteAlertPolicyCommandHandler(MonitoringDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteAlertPolicyCommand request, CancellationToken cancellationToken)
    {
        // Matching on OrganizationId as well as PublicId means a policy from another organization,
        // or one already flagged deleted, gives the not-found error.
        var policy = await _dbContext.AlertPolicies
            .FirstOrDefaultAsync(p => p.PublicId == request.PolicyPublicId && p.OrganizationId == request.OrganizationId && !p.IsDeleted, cancellationToken);

        if (policy == null)
        {
            throw new NotFoundException("Alert policy not found.", "ALERT_POLICY_NOT_FOUND");
        }

        if (policy.IsDefault)
        {
            throw new ValidationException("Default policies cannot be deleted.", "CANNOT_DELETE_DEFAULT_POLICY");
        }

        policy.Delete();

        // Assignments are loaded as tracked entities, so their Delete calls are included in the
        // save below.
        var assignments = await _dbContext.AlertPolicyAssignments
            .Where(a => a.AlertPolicyId == policy.Id && !a.IsDeleted)
            .ToListAsync(cancellationToken);

        foreach (var r in assignments)
        {
            r.Delete();
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
