/*
 * Deletes a batch of endpoints, but only those whose version belongs to the resolved project and
 * is Draft or Review and not deleted. The handler first resolves the project and confirms that it
 * has at least one such open version. It then loads the requested endpoints and snapshots them.
 * Each eligible endpoint is removed, and all removals are committed in one save. After the save,
 * it writes one audit entry and publishes one lifecycle event per removed endpoint.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Commands.BulkDeleteEndpoints;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.CQRS;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Returns the number of endpoints actually removed, which can be lower than the number of ids
/// requested.
/// </summary>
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
        // Returning early on an empty list means the project lookup below never reads the first
        // element of an empty array.
        if (request.EndpointPublicIds.Length == 0) return 0;

        long projectId;
        // When a project public id is given, FirstAsync throws if no project has it.
        if (request.ProjectPublicId != null)
            projectId = await projectsDbContext.Projects.Where(p => p.PublicId == request.ProjectPublicId).Select(p => p.Id).FirstAsync(cancellationToken);
        else
        {
            // Without a project id, the project is taken from the first listed endpoint;
            // FirstAsync throws if that endpoint or its specification does not exist.
            var ep = await dbContext.Endpoints.Where(e => e.PublicId == request.EndpointPublicIds[0]).Select(e => e.ApiSpecificationId).FirstAsync(cancellationToken);
            projectId = await dbContext.ApiSpecifications.Where(s => s.Id == ep).Select(s => s.ProjectId).FirstAsync(cancellationToken);
        }

        // Picks the highest-Id unlocked (Draft or Review), undeleted version of the project; if
        // none exists the whole batch is a no-op returning 0, even for endpoints in other versions.
        var unlocked = await dbContext.SpecVersions
            .Where(v => dbContext.ApiSpecifications.Any(s => s.Id == v.ApiSpecificationId && s.ProjectId == projectId)
                && (v.Status == VersionStatus.Draft || v.Status == VersionStatus.Review) && v.DeletedAt == null)
            .OrderByDescending(v => v.Id)
            .Select(v => new { v.Id })
            .FirstOrDefaultAsync(cancellationToken);
        if (unlocked == null) return 0;

        // Ids that match no endpoint, and endpoints without a version, drop out here. Duplicate
        // ids in the request still load each endpoint row only once.
        var endpoints = await dbContext.Endpoints
            .Where(e => request.EndpointPublicIds.Contains(e.PublicId) && e.SpecVersionId.HasValue)
            .ToListAsync(cancellationToken);

        var affectedVersionIds = endpoints.Where(e => e.SpecVersionId.HasValue).Select(e => e.SpecVersionId!.Value).Distinct().ToList();
        // Maps each version id to its public id for the events published later. The query is
        // skipped when no endpoint matched.
        var versionPublicIds = affectedVersionIds.Count > 0
            ? await dbContext.SpecVersions
                .Where(v => affectedVersionIds.Contains(v.Id))
                .ToDictionaryAsync(v => v.Id, v => v.PublicId, cancellationToken)
            : [];

        // The snapshots are taken before removal, so the audit details can still record each
        // deleted endpoint's path, method and summary.
        var endpointSnapshots = endpoints
            .Select(e => new { e.PublicId, e.ApiSpecificationId, e.Path, Method = e.Method.ToString(), e.Summary })
            .ToList();

        var removed = new List<Endpoint>();
        foreach (var endpoint in endpoints)
        {
            if (!endpoint.SpecVersionId.HasValue)
                continue;

            var versionId = endpoint.SpecVersionId.Value;
            // Each endpoint's own version is checked again against the project and its lock state.
            // The earlier check only proved that some version of the project is open. For example,
            // with two endpoints in a Draft version and one in a Published version, two are
            // removed and 2 is returned.
            var spec = await dbContext.SpecVersions
                .Where(v => v.Id == versionId
                    && dbContext.ApiSpecifications.Any(s => s.Id == v.ApiSpecificationId && s.ProjectId == projectId))
                .Select(v => new { v.Id, v.PublicId, v.Status, v.DeletedAt })
                .FirstOrDefaultAsync(cancellationToken);

            // Endpoints in versions of another project, or in locked (published or deprecated) or
            // deleted versions, are skipped silently and left out of the returned count.
            if (spec == null || (spec.Status != VersionStatus.Draft && spec.Status != VersionStatus.Review) || spec.DeletedAt != null)
                continue;

            dbContext.Endpoints.Remove(endpoint);
            removed.Add(endpoint);
        }

        // One save covers all removals. If it throws, nothing is audited or published.
        await dbContext.SaveChangesAsync(cancellationToken);

        // Falls back to the email when the name is null. The result can still be null, which is
        // why the event below uses string.Empty in that case.
        var actorName = currentUser.Name ?? currentUser.Email;

        // The audit entry is filed under the endpoint's specification, and it is written only for
        // endpoints actually removed.
        foreach (var snap in endpointSnapshots.Where(s => removed.Exists(r => r.PublicId == s.PublicId)))
            await auditTrail.LogAsync(
                organizationId: request.OrganizationId,
                apiSpecificationId: snap.ApiSpecificationId,
                entityType: "Endpoint",
                entityPublicId: snap.PublicId,
                action: "deleted",
                actorUserId: request.ModifierUserId,
                actorUserName: actorName,
                changedFields: null,
                details: JsonSerializer.Serialize(new { source = "bulk", snapshot = new { Path = snap.Path, snap.Method, snap.Summary } }),
                cancellationToken: cancellationToken);

        // The specification name comes from the request's spec public id, not from the removed
        // endpoints' specifications. A missing specification yields an empty name instead of an
        // exception.
        var specName = await dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync(cancellationToken) ?? string.Empty;

        foreach (var endpoint in removed)
        {
            if (!endpoint.SpecVersionId.HasValue) continue;
            var versionId = endpoint.SpecVersionId.Value;
            var versionPublicId = versionPublicIds.GetValueOrDefault(versionId);
            if (versionPublicId == Guid.Empty) continue;

            // Each event carries the HTTP method in upper case and an empty summary in place of
            // null.
            await publisher.Publish(ApiDesignLifecycleEvent.EndpointDeleted(
                request.OrganizationId, projectId, request.ProjectPublicId,
                request.ModifierUserId, actorName ?? string.Empty,
                request.SpecPublicId, specName,
                versionPublicId, endpoint.PublicId,
                endpoint.Method.ToString().ToUpperInvariant(), endpoint.Path, endpoint.Summary ?? string.Empty), cancellationToken);
        }

        // This counts only the endpoints removed in the loop above, not the endpoints loaded or
        // the ids requested.
        return removed.Count;
    }
}
