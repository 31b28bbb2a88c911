/*
 * Moves a requested set of endpoints within one API specification into a target folder, or clears
 * their folder when no folder id is given, and returns how many endpoints it found. It resolves
 * the project and specification, reads the target folder's branch and version, loads the matching
 * endpoints, and refuses the whole move if any of their versions has a blocked status. Before
 * changing anything it records each endpoint's current folder name. After a single save, it writes
 * audit entries and publishes change events only for endpoints whose folder actually changed.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.BulkMoveEndpoints;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class BulkMoveEndpointsCommandHandler : ICommandHandler<BulkMoveEndpointsCommand, int>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public BulkMoveEndpointsCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IAuditTrailService auditTrail,
        ICurrentUserService currentUser,
        IPublisher publisher)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
        _publisher = publisher;
    }

    public async Task<int> Handle(BulkMoveEndpointsCommand request, CancellationToken cancellationToken)
    {
        // An empty id list returns 0 before any lookup, so an unknown project or specification is
        // not reported in that case.
        if (request.EndpointPublicIds.Count == 0) return 0;

        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // The specification must belong to the resolved project, so a spec id from another project
        // ends in SPEC_NOT_FOUND.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null) throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // All four stay null when no folder is requested: a null folderId moves endpoints out of
        // any folder, and the branch and version filter below is skipped.
        long? folderId = null;
        string? targetFolderName = null;
        long? folderBranchId = null;
        long? folderSpecVersionId = null;

        if (request.FolderPublicId.HasValue)
        {
            // Disabling the "Branch" query filter lets the folder be found by public id alone, and
            // its branch and version then decide which endpoints may enter it.
            var folderRow = await _dbContext.Folders
                .IgnoreQueryFilters(["Branch"])
                .Where(f => f.PublicId == request.FolderPublicId.Value && f.ApiSpecificationId == spec.Id)
                .Select(f => new { f.Id, f.Name, f.BranchId, f.SpecVersionId })
                .FirstOrDefaultAsync(cancellationToken);
            if (folderRow == null)
                throw new NotFoundException("Folder not found.", "FOLDER_NOT_FOUND");

            folderId = folderRow.Id;
            targetFolderName = folderRow.Name;
            folderBranchId = folderRow.BranchId;
            folderSpecVersionId = folderRow.SpecVersionId;
        }

        var endpointQuery = _dbContext.Endpoints
            .IgnoreQueryFilters(["Branch"])
            .Where(e => e.ApiSpecificationId == spec.Id && request.EndpointPublicIds.Contains(e.PublicId));
        if (request.FolderPublicId.HasValue)
        {
            // Endpoints from another branch or version than the target folder are silently left
            // out, so the returned count can be lower than the number of ids sent.
            endpointQuery = endpointQuery
                .Where(e => e.BranchId == folderBranchId && e.SpecVersionId == folderSpecVersionId);
        }

        var endpoints = await endpointQuery.ToListAsync(cancellationToken);

        // Endpoints without a version are not checked.
        var versionIds = endpoints
            .Where(e => e.SpecVersionId.HasValue)
            .Select(e => e.SpecVersionId!.Value)
            .Distinct()
            .ToList();
        if (versionIds.Count > 0)
        {
            // Any version whose status is neither 0 nor 1 aborts the whole request before any
            // endpoint is changed.
            var hasImmutable = await _dbContext.SpecVersions
                .Where(v => versionIds.Contains(v.Id) && (int)v.Status != 0 && (int)v.Status != 1)
                .AnyAsync(cancellationToken);
            if (hasImmutable) throw new Qualetro.Shared.Exceptions.ConflictException("Some endpoints belong to published or deprecated versions and cannot be moved.", "VERSION_IMMUTABLE");
        }

        var sourceFolderIds = endpoints
            .Where(e => e.FolderId.HasValue)
            .Select(e => e.FolderId!.Value)
            .Distinct()
            .ToList();

        var sourceFolderNames = new Dictionary<long, string>();
        if (sourceFolderIds.Count > 0)
        {
            sourceFolderNames = await _dbContext.Folders
                .IgnoreQueryFilters(["Branch"])
                .Where(f => sourceFolderIds.Contains(f.Id))
                .ToDictionaryAsync(f => f.Id, f => f.Name, cancellationToken);
        }

        // Each snapshot keeps the public id, the old folder name (null when there was no folder or
        // its name was not found) and whether the endpoint already sits in the target. Example: an
        // endpoint already in folder 7 with a target of 7 gets same = true.
        var moveSnapshots = endpoints
            .Select(e =>
            {
                var publicId = e.PublicId;
                var from = e.FolderId.HasValue && sourceFolderNames.TryGetValue(e.FolderId.Value, out var n) ? n : null;
                var same = e.FolderId == folderId;
                return new { publicId, from, same };
            })
            .ToList();

        foreach (var endpoint in endpoints)
        {
            // Endpoints already in the target are still marked modified and saved, but they get no
            // audit entry or event.
            endpoint.MoveToFolder(folderId);
            endpoint.SetModified(request.ModifierUserId);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Falls back to the email when the user has no name.
        var actorName = _currentUser.Name ?? _currentUser.Email;
        await _auditTrail.LogRangeAsync(
            moveSnapshots
                .Where(s => !s.same)
                .Select(snap => new AuditTrailEntryRequest(
                    request.OrganizationId,
                    spec.Id,
                    "Endpoint",
                    snap.publicId,
                    "moved",
                    request.ModifierUserId,
                    actorName,
                    null,
                    System.Text.Json.JsonSerializer.Serialize(new { changeType = "bulk", from = snap.from, to = targetFolderName }))
            ).ToList(),
            cancellationToken);

        // Every endpoint has a snapshot, because both come from the same list. Endpoints that have
        // no version are left out here, so they publish no event.
        var affectedEndpoints = endpoints
            .Where(e => moveSnapshots.First(s => s.publicId == e.PublicId) is { same: false } && e.SpecVersionId.HasValue)
            .ToList();

        if (affectedEndpoints.Count > 0)
        {
            var movedVersionIds = affectedEndpoints.Select(e => e.SpecVersionId!.Value).Distinct().ToList();
            // Maps internal version ids to public ids, which are the keys used in the events.
            var versionPublicIds = await _dbContext.SpecVersions
                .Where(v => movedVersionIds.Contains(v.Id))
                .ToDictionaryAsync(v => v.Id, v => v.PublicId, cancellationToken);

            foreach (var endpoint in affectedEndpoints)
            {
                // A version that is not found is skipped without an error.
                if (versionPublicIds.TryGetValue(endpoint.SpecVersionId!.Value, out var vPublicId))
                {
                    // Events are published one at a time, one per moved endpoint, each carrying
                    // the caller's connection id.
                    await _publisher.Publish(new Qualetro.Modules.ApiDesign.Domain.Events.EntityChangedIntegrationEvent(
                        vPublicId,
                        "endpoint",
                        endpoint.PublicId,
                        "updated",
                        _currentUser.SignalRConnectionId), cancellationToken);
                }
            }
        }

        // The count includes endpoints that were already in the target folder.
        return endpoints.Count;
    }
}
