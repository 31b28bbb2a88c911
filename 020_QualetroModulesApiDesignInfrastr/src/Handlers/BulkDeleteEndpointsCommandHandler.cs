using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Commands.BulkDeleteEndpoints;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.CQRS;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class BulkDeleteEndpointsCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IAuditTrailService auditTrail,
    ICurrentUserService currentUser,
    IPublisher publisher)
    : ICommandHandler<BulkDeleteEndpointsCommand, int>
{
    public async Task<int> Handle(BulkDeleteEndpointsCommand request, CancellationToken cancellationToken)
    {
        // An empty batch returns 0 before any lookup.
        if (request.EndpointPublicIds.Count == 0) return 0;

        long projectId;
        if (request.ProjectPublicId != null)
            projectId = await projectsDbContext.Projects.Where(p => p.PublicId == request.ProjectPublicId).Select(p => p.Id).FirstAsync(cancellationToken);
        else
        {
            // Without a project id, the project is taken from the first listed endpoint;
            // FirstAsync throws if that endpoint or its version does not exist.
            var ep = await dbContext.Endpoints.Where(e => e.PublicId == request.EndpointPublicIds[0]).Select(e => e.SpecVersionId).FirstAsync(cancellationToken);
            projectId = await dbContext.SpecVersions.Where(v => v.Id == ep).Select(v => v.ProjectId).FirstAsync(cancellationToken);
        }

        // Picks the highest-Id unlocked, undeleted version of the project; if none exists the
        // whole batch is a no-op returning 0, even for endpoints in other versions.
        var unlocked = await dbContext.SpecVersions
            .Where(v => v.ProjectId == projectId && v.LockedAt == null && v.DeletedAt == null)
            .OrderByDescending(v => v.Id)
            .Select(v => new { v.Id })
            .FirstOrDefaultAsync(cancellationToken);
        if (unlocked == null) return 0;

        var endpoints = await dbContext.Endpoints
            .Where(e => request.EndpointPublicIds.Contains(e.PublicId) && e.SpecVersionId.HasValue)
            .ToListAsync(cancellationToken);

        var affectedVersionIds = endpoints.Where(e => e.SpecVersionId.HasValue).Select(e => e.SpecVersionId!.Value).Distinct().ToList();
        var versionPublicIds = affectedVersionIds.Count > 0
            ? await dbContext.SpecVersions
                .Where(v => affectedVersionIds.Contains(v.Id))
                .ToDictionaryAsync(v => v.Id, v => v.PublicId, cancellationToken)
            : [];

        // Snapshots are taken before removal so the audit payload still holds path, method and
        // summary once the rows are gone.
        var endpointSnapshots = endpoints
            .Select(e => new { e.PublicId, e.Path, Method = e.Method.ToString(), e.Summary })
            .ToList();

        var removed = new List<Endpoint>();
        foreach (var endpoint in endpoints)
        {
            if (!endpoint.SpecVersionId.HasValue)
                continue;

            var versionId = endpoint.SpecVersionId.Value;
            var spec = await dbContext.SpecVersions
                .Where(v => v.Id == versionId && v.ProjectId == projectId)
                .Select(v => new { v.Id, v.PublicId, v.LockedAt, v.DeletedAt })
                .FirstOrDefaultAsync(cancellationToken);

            // Endpoints in versions of another project, or in locked or deleted versions, are
            // skipped silently and left out of the returned count.
            if (spec == null || spec.LockedAt != null || spec.DeletedAt != null)
                continue;

            dbContext.Endpoints.Remove(endpoint);
            removed.Add(endpoint);
        }

        // Audit entries and notifications are produced only after this save succeeds, so a failed
        // save records and announces nothing.
        await dbContext.SaveChangesAsync(cancellationToken);

        var actorName = currentUser.UserPublicId.HasValue
            ? await projectsDbContext.UserPublicSummaries
                .Where(u => u.PublicId == currentUser.UserPublicId!.Value)
                .Select(u => u.FirstName)
                .FirstOrDefaultAsync(cancellationToken)
            : null;

        // The audit entry uses the project's newest unlocked, undeleted version as AggregateId,
        // not the endpoint's own version, and it is written only for endpoints actually removed.
        foreach (var snap in endpointSnapshots.Where(s => removed.Exists(r => r.PublicId == s.PublicId)))
            await auditTrail.RecordAsync(new AuditTrailEntryRequest(
                OrganizationId: request.OrganizationId,
                AggregateId: unlocked.Id,
                AggregateType: "Endpoint",
                AggregatePublicId: snap.PublicId,
                Action: "deleted",
                PerformedByPublicId: request.ModifierUserId,
                PerformedByName: actorName,
                Reason: null,
                CustomChangeJson: JsonSerializer.Serialize(new { source = "bulk", snapshot = new { Path = snap.Path, snap.Method, snap.Summary } })
            ), cancellationToken);

        foreach (var endpoint in removed)
        {
            if (!endpoint.SpecVersionId.HasValue) continue;
            var versionId = endpoint.SpecVersionId.Value;
            var specPublicId = versionPublicIds.GetValueOrDefault(versionId);
            // An endpoint whose version public id was not found is removed but not announced.
            if (specPublicId == Guid.Empty) continue;

            await publisher.Publish(new EndpointDeletedNotification(
                OrganizationId: request.OrganizationId,
                ProjectId: projectId,
                SpecPublicId: specPublicId,
                EndpointPublicId: endpoint.PublicId,
                Path: endpoint.Path,
                Method: endpoint.Method.ToString(),
                Summary: endpoint.Summary,
                ModifierUserId: request.ModifierUserId,
                ModifierName: actorName ?? string.Empty), cancellationToken);
        }

        // Count of endpoints actually deleted, which may be fewer than requested.
        return removed.Count;
    }
}
