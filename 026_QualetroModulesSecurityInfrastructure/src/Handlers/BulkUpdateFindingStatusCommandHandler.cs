using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Commands.BulkUpdateFindingStatus;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// Best effort: each finding that is missing or cannot make the transition is skipped with its
/// reason, the others are updated together.
/// </summary>
public sealed class BulkUpdateFindingStatusCommandHandler(
    SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, IIdentityModule identityModule)
    : ICommandHandler<BulkUpdateFindingStatusCommand, BulkUpdateFindingStatusResultDto>
{
    public const int MaxFindings = 500;

    public async Task<BulkUpdateFindingStatusResultDto> Handle(BulkUpdateFindingStatusCommand request, CancellationToken cancellationToken)
    {
        // Duplicates are dropped first, so the limit counts distinct findings, and a repeated id
        // is changed and logged once.
        var ids = request.FindingPublicIds.Distinct().ToList();
        if (ids.Count is 0 or > MaxFindings)
            throw ValidationException.ForProperty("FindingPublicIds", $"Give between 1 and {MaxFindings} findings.");
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // Runs once for the whole batch before any finding is loaded; if it throws, nothing is
        // changed.
        var assigneeId = await FindingStatusChange.ValidateAsync(identityModule, request.OrganizationId, request.NewStatus,
            request.AssignedToUserPublicId, request.ResolutionNotes, cancellationToken);

        // Filtered by project, so an id belonging to another project is reported as not found
        // rather than changed.
        var findings = await dbContext.Findings
            .Where(f => f.ProjectId == projectId && ids.Contains(f.PublicId))
            .ToDictionaryAsync(f => f.PublicId, cancellationToken);
        var failures = new List<BulkFindingFailureDto>();
        var updated = 0;
        foreach (var id in ids)
        {
            if (!findings.TryGetValue(id, out var finding))
            {
                failures.Add(new BulkFindingFailureDto(id, "Finding not found."));
                continue;
            }
            if (finding.CheckTransition(request.NewStatus) is { } refused)
            {
                failures.Add(new BulkFindingFailureDto(id, refused));
                continue;
            }
            dbContext.FindingStatusHistory.Add(FindingStatusChange.Apply(finding, request.NewStatus, assigneeId, request.ResolutionNotes, request.ActorUserId));
            updated++;
        }
        // One save for every accepted finding: they change together, or none do if the save fails.
        // When all were skipped, nothing is written.
        await dbContext.SaveChangesAsync(cancellationToken);
        return new BulkUpdateFindingStatusResultDto(updated, failures);
    }
}
