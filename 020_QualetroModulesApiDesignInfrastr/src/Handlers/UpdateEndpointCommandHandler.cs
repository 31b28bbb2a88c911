/*
 * Updates one endpoint inside a mutable spec version. It first resolves the project, spec, version
 * and endpoint in turn, each lookup scoped by the ids found before it, and rejects a method plus
 * path or an operationId already used by another endpoint in the same branch. It then applies the
 * change under an optimistic concurrency check and saves. After saving, it diffs before and after
 * snapshots, writes an audit entry when something changed, and publishes a real-time change event,
 * a lifecycle event and, for draft or review versions, a draft-change event. Failures in the
 * lifecycle and draft-change publishing are logged rather than thrown, so a saved update still
 * returns its new row version.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateEndpoint;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateEndpointCommandHandler : ICommandHandler<UpdateEndpointCommand, ConcurrencyResult>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly MediatR.IPublisher _publisher;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<UpdateEndpointCommandHandler> _logger;

    public UpdateEndpointCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        MediatR.IPublisher publisher,
        IAuditTrailService auditTrail,
        ICurrentUserService currentUser,
        ILogger<UpdateEndpointCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
        _logger = logger;
    }

    /// <summary>
    /// Runs the lookups, uniqueness checks, save and notifications in sequence; the save happens
    /// before any event or audit call, so those never describe an update that was not persisted.
    /// </summary>
    public async Task<ConcurrencyResult> Handle(UpdateEndpointCommand request, CancellationToken cancellationToken)
    {
        // The spec query below filters on this internal project id, so a spec public id belonging
        // to another project or organization yields SPEC_NOT_FOUND.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Projects only Id and Name, which is all later steps need: Id scopes the version and
        // endpoint queries, and Name goes into the published events.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, s.Name })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // Edits are allowed only while the version reports itself mutable; the draft-change step
        // later checks the version status separately.
        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        // Disabling the "Branch" query filter lets the endpoint be found by public id whatever
        // branch context is active; the entity stays tracked so Update and SaveChanges write it
        // back.
        var endpoint = await _dbContext.Endpoints
            .IgnoreQueryFilters(["Branch"])
            .FirstOrDefaultAsync(e =>
                e.PublicId == request.EndpointPublicId &&
                e.ApiSpecificationId == spec.Id &&
                e.SpecVersionId == version.Id, cancellationToken);

        if (endpoint == null)
            throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

        // Normalize path to ensure leading slash
        var normalizedPath = request.Path.StartsWith('/') ? request.Path : $"/{request.Path}";

        // Check uniqueness
        var duplicateEndpoint = await _dbContext.Endpoints
            .IgnoreQueryFilters(["Branch"])
            .AnyAsync(e =>
                e.ApiSpecificationId == spec.Id &&
                e.SpecVersionId == version.Id &&
                e.BranchId == endpoint.BranchId && // Must also check branch scope!
                e.Path == normalizedPath &&
                e.Method == request.Method &&
                e.Id != endpoint.Id, cancellationToken);

        if (duplicateEndpoint)
            throw new ConflictException($"Endpoint {request.Method} {normalizedPath} already exists in this version.", "ENDPOINT_EXISTS");

        // Check OperationId uniqueness if set
        if (!string.IsNullOrEmpty(request.OperationId))
        {
            var duplicateOperationId = await _dbContext.Endpoints
                .IgnoreQueryFilters(["Branch"])
                .AnyAsync(e =>
                    e.ApiSpecificationId == spec.Id &&
                    e.SpecVersionId == version.Id &&
                    e.BranchId == endpoint.BranchId &&
                    e.OperationId == request.OperationId &&
                    e.Id != endpoint.Id, cancellationToken);

            if (duplicateOperationId)
                throw new ConflictException($"OperationId '{request.OperationId}' already exists in this version.", "OPERATIONID_EXISTS");
        }

        // Tags are stored as a JSON array string: ["users","admin"] becomes
        // "[\"users\",\"admin\"]", while null or an empty array becomes null.
        var tags = request.Tags != null && request.Tags.Length > 0
            ? JsonSerializer.Serialize(request.Tags)
            : null;

        // Snapshot pre-update values to detect what changed for the audit trail.
        var changedFields = new List<string>();
        // Captured before Update mutates the tracked entity, so these values are the pre-update
        // state used for the diff, the audit payload and the old path and method in the
        // draft-change description.
        var oldSnapshot = new
        {
            path = endpoint.Path,
            method = endpoint.Method.ToString(),
            summary = endpoint.Summary,
            description = endpoint.Description,
            operationId = endpoint.OperationId,
            tags = endpoint.Tags,
            isDeprecated = endpoint.IsDeprecated,
            internalNotes = endpoint.InternalNotes
        };

        // Setting the original RowVersion to the client's expected value makes EF compare against
        // it when saving; if RowVersion is a concurrency token and the stored row has moved on,
        // SaveChanges throws instead of overwriting. This must happen before SaveChanges.
        _dbContext.Entry(endpoint).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        endpoint.Update(
            request.Path,
            request.Method,
            request.Summary,
            request.Description,
            request.OperationId,
            tags,
            request.IsDeprecated,
            request.InternalNotes);

        endpoint.SetModified(request.ModifierUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Read after the save so it reflects the values Update actually stored, which the
        // comparisons below measure against the old snapshot.
        var newSnapshot = new
        {
            path = endpoint.Path,
            method = endpoint.Method.ToString(),
            summary = endpoint.Summary,
            description = endpoint.Description,
            operationId = endpoint.OperationId,
            tags = endpoint.Tags,
            isDeprecated = endpoint.IsDeprecated,
            internalNotes = endpoint.InternalNotes
        };

        // Each field is compared on its own; the names collected here drive both the audit entry
        // and the draft-change classification.
        if (oldSnapshot.path != newSnapshot.path) changedFields.Add("path");
        if (oldSnapshot.method != newSnapshot.method) changedFields.Add("method");
        if (oldSnapshot.summary != newSnapshot.summary) changedFields.Add("summary");
        if (oldSnapshot.description != newSnapshot.description) changedFields.Add("description");
        if (oldSnapshot.operationId != newSnapshot.operationId) changedFields.Add("operationId");
        if (oldSnapshot.tags != newSnapshot.tags) changedFields.Add("tags");
        if (oldSnapshot.isDeprecated != newSnapshot.isDeprecated) changedFields.Add("isDeprecated");
        if (oldSnapshot.internalNotes != newSnapshot.internalNotes) changedFields.Add("internalNotes");

        // A no-op update, where every field matches, writes no audit entry; the actor label falls
        // back from name to email.
        if (changedFields.Count > 0)
        {
            await _auditTrail.LogAsync(
                request.OrganizationId,
                spec.Id,
                "Endpoint",
                endpoint.PublicId,
                "updated",
                request.ModifierUserId,
                _currentUser.Name ?? _currentUser.Email,
                JsonSerializer.Serialize(changedFields),
                JsonSerializer.Serialize(new { old = oldSnapshot, @new = newSnapshot }),
                cancellationToken);
        }

        // Publish entity changed event for real-time collaboration
        await _publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId, "endpoint", endpoint.PublicId, "updated",
            _currentUser.SignalRConnectionId), cancellationToken);

        // The update is already saved at this point, so a failure to publish the lifecycle event
        // is logged and the request still succeeds.
        try
        {
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(
                ApiDesignLifecycleEvent.EndpointUpdated(
                    request.OrganizationId, projectId, request.ProjectPublicId,
                    request.ModifierUserId, actorName, request.SpecPublicId, spec.Name,
                    request.VersionPublicId, endpoint.PublicId, endpoint.Method.ToString().ToUpperInvariant(),
                    endpoint.Path, endpoint.Summary),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish lifecycle event for endpoint update");
        }

        // The old path and method are passed in because the endpoint entity now holds only the new
        // values.
        await PublishDraftChangeAsync(
            endpoint,
            spec.Id,
            spec.Name,
            request.SpecPublicId,
            projectId,
            request.OrganizationId,
            request.ModifierUserId,
            changedFields,
            oldSnapshot.path,
            oldSnapshot.method,
            cancellationToken);

        // The caller gets the row version produced by this save and must send it as the expected
        // version on its next update.
        return new ConcurrencyResult(endpoint.RowVersion);
    }

    /// <summary>
    /// Publishes one SpecDraftChanged event describing the edit, but only for versions still in
    /// Draft or Review; any failure is logged and swallowed.
    /// </summary>
    private async Task PublishDraftChangeAsync(
        ApiDesign.Domain.Entities.Endpoint endpoint,
        long specId,
        string specName,
        Guid specPublicId,
        long projectId,
        long organizationId,
        long actorUserId,
        List<string> changedFields,
        string oldPath,
        string oldMethod,
        CancellationToken cancellationToken)
    {
        // Nothing is published when no field changed or when the endpoint has no spec version id.
        if (changedFields.Count == 0 || endpoint.SpecVersionId is not { } specVersionId)
        {
            return;
        }

        try
        {
            // An untracked existence check: the version must be undeleted and in Draft or Review
            // status, otherwise no draft change is reported.
            var versionIsOpen = await _dbContext.SpecVersions
                .AsNoTracking()
                .AnyAsync(v => v.Id == specVersionId && !v.IsDeleted &&
                    (v.Status == VersionStatus.Draft || v.Status == VersionStatus.Review), cancellationToken);

            if (!versionIsOpen)
            {
                return;
            }

            var pathChanged = changedFields.Contains("path");
            var methodChanged = changedFields.Contains("method");
            string summaryType_;
            string summaryDescription_;
            // Path and method together count as a path change with a combined description, e.g.
            // old GET /users and new POST /members give "GET /users became POST /members."
            if (pathChanged && methodChanged)
            {
                summaryType_ = "endpoint-path-changed";
                summaryDescription_ = $"{oldMethod.ToUpperInvariant()} {oldPath} became {endpoint.Method.ToString().ToUpperInvariant()} {endpoint.Path}.";
            }
            else if (pathChanged)
            {
                summaryType_ = "endpoint-path-changed";
                summaryDescription_ = $"The path moved from {oldPath} to {endpoint.Path}.";
            }
            else if (methodChanged)
            {
                summaryType_ = "endpoint-method-changed";
                summaryDescription_ = $"The method changed from {oldMethod.ToUpperInvariant()} to {endpoint.Method.ToString().ToUpperInvariant()}.";
            }
            else
            {
                // Any other change is metadata, listing the changed fields, e.g.
                // ["summary","tags"] gives "Metadata changed (summary, tags)."
                summaryType_ = "endpoint-metadata-changed";
                summaryDescription_ = $"Metadata changed ({string.Join(", ", changedFields)}).";
            }
            var summaryType = summaryType_;
            var summaryDescription = summaryDescription_;
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";

            // The safe flag is derived only from summaryType, so each of the three types is
            // classified the same way whatever fields changed.
            await _publisher.Publish(
                ApiDesignLifecycleEvent.SpecDraftChanged(
                    organizationId,
                    projectId,
                    actorUserId,
                    actorName,
                    specPublicId,
                    specName,
                    specId,
                    specVersionId,
                    endpoint.Id,
                    summaryType,
                    Domain.BreakingChanges.DraftChangeClassifier.IsSafe(summaryType),
                    summaryDescription,
                    endpoint.Path,
                    endpoint.Method.ToString().ToUpperInvariant()),
                cancellationToken);
        }
        catch (Exception ex)
        {
            // Logged with the endpoint id; the exception is not rethrown, so the update result
            // still returns.
            _logger.LogError(ex, "Failed to publish draft change event for endpoint {EndpointId}", endpoint.Id);
        }
    }
}
