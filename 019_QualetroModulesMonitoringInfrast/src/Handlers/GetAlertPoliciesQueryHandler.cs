/*
 * Builds the alert policy list for one project in an organization. It first turns the project's
 * public ID into the internal project ID using the projects database, then loads that project's
 * non-deleted policies with their rules. A second grouped query counts the live assignments of
 * each loaded policy. Each policy is then mapped to a DTO carrying its count.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Queries.GetAlertPolicies;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>Resolves project by public ID, returns the project's policies ordered by IsDefault DESC, Name ASC.</summary>
public class GetAlertPoliciesQueryHandler : ICommandHandler<GetAlertPoliciesQuery, AlertPolicyListDto>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetAlertPoliciesQueryHandler(MonitoringDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<AlertPolicyListDto> Handle(GetAlertPoliciesQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Default policies come first because true sorts above false when descending, and ties are
        // ordered by name; entities are loaded untracked.
        var policies = await _dbContext.AlertPolicies
            .AsNoTracking()
            .Include(p => p.Rules)
            .Where(p => p.OrganizationId == request.OrganizationId
                     && p.ProjectId == projectId
                     && !p.IsDeleted)
            .OrderByDescending(p => p.IsDefault)
            .ThenBy(p => p.Name)
            .ToListAsync(cancellationToken);

        var policyIds = policies.Select(p => p.Id).ToList();
        // Soft-deleted assignments are skipped, and a policy with no live assignments gets no
        // entry in this dictionary.
        var assignmentCounts = await _dbContext.AlertPolicyAssignments
            .Where(a => policyIds.Contains(a.AlertPolicyId) && !a.IsDeleted)
            .GroupBy(a => a.AlertPolicyId)
            .Select(g => new { PolicyId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.PolicyId, x => x.Count, cancellationToken);

        // A policy missing from the counts, such as one whose only assignment is deleted, is given
        // 0.
        var items = policies.Select(p => p.ToDto(assignmentCounts.GetValueOrDefault(p.Id, 0))).ToList();
        // The total is just the number of items returned.
        return new AlertPolicyListDto(items, items.Count);
    }
}
