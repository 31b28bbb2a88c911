/*
 * Brings one project's documentation for an API spec to a published release in a single pass, with
 * all work done under a tenant stamp for the organization. It resolves the spec and its docs
 * baseline, finds or creates the project's Documentation, takes the newest Draft or Review version
 * or clones the newest version, then adds or refreshes the spec snapshot on it. Every write goes
 * through an injected request handler whose Handle is called directly, and the DbContext is then
 * read to turn returned public ids into internal ids and flags. The run either stops at Review for
 * approval or publishes, copies the last released visibility and may start a portal build.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Documentation.Application.Commands.AddApiSpecSnapshot;
using Qualetro.Modules.Documentation.Application.Commands.CloneDocVersion;
using Qualetro.Modules.Documentation.Application.Commands.CreateDocumentation;
using Qualetro.Modules.Documentation.Application.Commands.TriggerPortalBuild;
using Qualetro.Modules.Documentation.Application.Commands.UpdateApiSpecSnapshot;
using Qualetro.Modules.Documentation.Application.Commands.UpdateDocVersionStatus;
using Qualetro.Modules.Documentation.Application.Commands.UpdateDocVersionVisibility;
using Qualetro.Modules.Documentation.Application.Queries.GetDocumentations;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Shared.Enums;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Documentation.Infrastructure.Services;

/// <summary>
/// Orchestrates the release; a call never returns early after a write without reporting what it did
/// through DocReleaseResult.
/// </summary>
public sealed class DocReleaseService : IDocReleaseService
{
    /// <summary>
    /// Used here only for reads, mostly to look up internal ids and state after a handler has
    /// written.
    /// </summary>
    private readonly DocumentationDbContext             _dbContext;
    private readonly IApiDesignLookup                   _lookup;
    /// <summary>
    /// Supplies the docs baseline whose VersionId is compared with a snapshot's SourceVersionId to
    /// decide whether a refresh is needed.
    /// </summary>
    private readonly IApiDesignSpecMetadata             _metadata;
    /// <summary>
    /// The command handlers below are invoked directly through Handle rather than being sent
    /// through a mediator.
    /// </summary>
    private readonly IRequestHandler<CreateDocumentationCommand,   CreateDocumentationResult>   _createDoc;
    private readonly IRequestHandler<CloneDocVersionCommand,       CloneDocVersionResult>       _cloneVersion;
    private readonly IRequestHandler<AddApiSpecSnapshotCommand,    AddApiSpecSnapshotResult>    _addSnapshot;
    private readonly IRequestHandler<UpdateApiSpecSnapshotCommand>                              _updateSnapshot;
    private readonly IRequestHandler<UpdateDocVersionStatusCommand,    DocVersionDto> _updateStatus;
    private readonly IRequestHandler<UpdateDocVersionVisibilityCommand, DocVersionDto> _updateVisibility;
    private readonly IRequestHandler<TriggerPortalBuildCommand,    TriggerPortalBuildResult>    _triggerBuild;
    private readonly ILogger<DocReleaseService>         _logger;

    public DocReleaseService(
        DocumentationDbContext                                                  dbContext,
        IApiDesignLookup                                                        lookup,
        IApiDesignSpecMetadata                                                  metadata,
        IRequestHandler<CreateDocumentationCommand,   CreateDocumentationResult>   createDoc,
        IRequestHandler<CloneDocVersionCommand,       CloneDocVersionResult>       cloneVersion,
        IRequestHandler<AddApiSpecSnapshotCommand,    AddApiSpecSnapshotResult>    addSnapshot,
        IRequestHandler<UpdateApiSpecSnapshotCommand>                              updateSnapshot,
        IRequestHandler<UpdateDocVersionStatusCommand,    DocVersionDto> updateStatus,
        IRequestHandler<UpdateDocVersionVisibilityCommand, DocVersionDto> updateVisibility,
        IRequestHandler<TriggerPortalBuildCommand,    TriggerPortalBuildResult>    triggerBuild,
        ILogger<DocReleaseService>                                              logger)
    {
        _dbContext        = dbContext;
        _lookup           = lookup;
        _metadata         = metadata;
        _createDoc        = createDoc;
        _cloneVersion     = cloneVersion;
        _addSnapshot      = addSnapshot;
        _updateSnapshot   = updateSnapshot;
        _updateStatus     = updateStatus;
        _updateVisibility = updateVisibility;
        _triggerBuild     = triggerBuild;
        _logger           = logger;
    }

    /// <summary>
    /// Steps must run in order: each later step needs the doc and version ids produced by the
    /// earlier ones, and the approval check must come before any publish.
    /// </summary>
    public async Task<DocReleaseResult> ReleaseAsync(
        long organizationId, long projectId, Guid projectPublicId, Guid specPublicId,
        long? actorUserId, CancellationToken cancellationToken = default)
    {
        // Disposed when the method returns, so the stamp covers every handler call made below.
        using var _ = TenantStampContext.For(organizationId);
        // A missing actor is passed to every command as user id 0.
        var userId = actorUserId ?? 0;

        // 1. Resolve the spec.
        long? specId = await _lookup.GetSpecIdByPublicIdAsync(specPublicId, cancellationToken);
        // Nothing has been created yet at this point, so the stop leaves no trace.
        if (specId == null)
            return Stopped(DocReleaseSyncAction.AlreadyCurrent, "spec_not_found");

        // A spec without a docs baseline stops with reason no_baseline, again before any write.
        var snapshot = await _metadata.GetDocsSpecSnapshotAsync(specId.Value, cancellationToken);
        if (snapshot is null)
            return Stopped(DocReleaseSyncAction.AlreadyCurrent, "no_baseline");

        // 2. Find or create the owning Documentation container.
        var existingDoc = await _dbContext.Documentations
            .Where(d => d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new { d.Id, d.PublicId, d.PortalEnabled, d.RequireApproval })
            .FirstOrDefaultAsync(cancellationToken);

        // Placeholder value. If both the doc and a version already exist, step 4 always overwrites
        // it. It is returned unchanged only by the no_version stop when the doc already existed.
        var action = DocReleaseSyncAction.Refreshed;
        Guid docPublicId;
        long docId;
        bool portalEnabled, requireApproval;
        if (existingDoc is null)
        {
            // The result's Id is the new documentation's public id, which is why the row is then
            // read back by PublicId.
            var created = await _createDoc.Handle(
                new CreateDocumentationCommand(projectPublicId, organizationId, userId),
                cancellationToken);
            docPublicId    = created.Id;

            // Read back the new documentation to obtain its id and capabilities.
            var createdDoc = await _dbContext.Documentations
                .Where(d => d.PublicId == docPublicId)
                .Select(d => new { d.Id, d.PortalEnabled, d.RequireApproval })
                .FirstAsync(cancellationToken);
            docId          = createdDoc.Id;
            portalEnabled  = createdDoc.PortalEnabled;
            requireApproval = createdDoc.RequireApproval;
            // Created takes precedence, and later steps never replace it.
            action         = DocReleaseSyncAction.Created;
        }
        else
        {
            docPublicId     = existingDoc.PublicId;
            docId           = existingDoc.Id;
            portalEnabled   = existingDoc.PortalEnabled;
            requireApproval = existingDoc.RequireApproval;
        }

        // 3. Find the current unreleased version, or clone one from the newest version.
        var curV = await _dbContext.DocVersions
            .Where(v => v.DocumentationId == docId && !v.IsDeleted
                        && (v.Status == DocVersionStatus.Draft || v.Status == DocVersionStatus.Review))
            .OrderByDescending(v => v.VersionNumber)
            .Select(v => new
            {
                v.Id, v.PublicId,
                v.Status, v.ApprovedAt
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Each of these is assigned in exactly one of the two branches below.
        Guid   curVPublicId;
        long   curVId;
        DocVersionStatus curStatus;
        DateTime? curApprovedAt;

        // No open Draft or Review version exists, so a new one is cloned from the newest remaining
        // version, whatever its status.
        if (curV is null)
        {
            var latest = await _dbContext.DocVersions
                .Where(v => v.DocumentationId == docId && !v.IsDeleted)
                .OrderByDescending(v => v.VersionNumber)
                .Select(v => new { v.PublicId })
                .FirstOrDefaultAsync(cancellationToken);
            // A documentation with no versions at all stops with no_version. If it was just
            // created in this call, it stays created and the action reports Created.
            if (latest is null)
                return Stopped(action, "no_version");

            var cloned = await _cloneVersion.Handle(
                new CloneDocVersionCommand(projectPublicId, docPublicId, latest.PublicId, (IReadOnlyList<Guid>?)null, userId),
                cancellationToken);
            // cloned.Id is the new version's public id; the read-back supplies its internal id,
            // status and approval time.
            curVPublicId = cloned.Id;

            var createdV = await _dbContext.DocVersions
                .Where(v => v.PublicId == cloned.Id)
                .Select(v => new
                {
                    v.Id,
                    v.Status,
                    v.ApprovedAt
                })
                .FirstAsync(cancellationToken);
            curVId        = createdV.Id;
            curStatus     = createdV.Status;
            curApprovedAt = createdV.ApprovedAt;
            // An existing doc with a freshly cloned version reports Cloned; a newly created doc
            // keeps Created.
            if (action != DocReleaseSyncAction.Created)
                action = DocReleaseSyncAction.Cloned;
        }
        else
        {
            curVPublicId  = curV.PublicId;
            curVId        = curV.Id;
            curStatus     = curV.Status;
            curApprovedAt = curV.ApprovedAt;
        }

        // 4. Ensure the spec snapshot is on the current version and baseline-current.
        var snap = await _dbContext.ApiSpecSnapshots
            .Where(s => s.DocVersionId == curVId && s.SourceSpecId == specId.Value && !s.IsDeleted)
            .Select(s => new { s.PublicId, s.SourceVersionId })
            .FirstOrDefaultAsync(cancellationToken);

        // The current version has no snapshot of this spec yet, so one is added.
        if (snap is null)
        {
            await _addSnapshot.Handle(
                new AddApiSpecSnapshotCommand(projectPublicId, docPublicId, curVPublicId, specPublicId, null, true, userId),
                cancellationToken);
            // Embedded is reported only when both the doc and the version already existed.
            if (action != DocReleaseSyncAction.Created && action != DocReleaseSyncAction.Cloned)
                action = DocReleaseSyncAction.Embedded;
        }
        else if (snap.SourceVersionId != snapshot.VersionId)
        {
            // Runs when the stored snapshot was taken from a different spec version than the
            // baseline; for example, a snapshot from version 4 against a baseline of version 5 is
            // updated.
            await _updateSnapshot.Handle(
                new UpdateApiSpecSnapshotCommand(projectPublicId, docPublicId, curVPublicId, snap.PublicId, null, true, userId, null),
                cancellationToken);
            if (action != DocReleaseSyncAction.Created && action != DocReleaseSyncAction.Cloned)
                action = DocReleaseSyncAction.Refreshed;
        }
        else if (action != DocReleaseSyncAction.Created && action != DocReleaseSyncAction.Cloned)
        {
            // Reached only when the doc and version existed and the snapshot matches the baseline.
            // The release still goes on to publish below.
            action = DocReleaseSyncAction.AlreadyCurrent;
        }

        // 5. Carry over the visibility of the newest released version.
        var currentMaxVersion = await _dbContext.DocVersions
            .Where(v => v.DocumentationId == docId && !v.IsDeleted
                        && (v.Status == DocVersionStatus.Published || v.Status == DocVersionStatus.Archived))
            .OrderByDescending(v => v.VersionNumber)
            .Select(v => (DocVisibility?)v.Visibility)
            .FirstOrDefaultAsync(cancellationToken);
        // When no version has been Published or Archived yet, this falls back to the default
        // value of DocVisibility. That value is both applied to the new version and used to decide
        // whether a portal build runs.
        DocVisibility visibility = currentMaxVersion.GetValueOrDefault();

        // This branch returns Published: false even though it may have moved the version to
        // Review. A version already in Review is left untouched, so repeated calls are idempotent
        // while approval is pending.
        if (requireApproval && curApprovedAt == null)
        {
            // Pending-approval stop: not a failure. Caller surfaces approval_required.
            if (curStatus == DocVersionStatus.Draft)
            {
                // Draft is moved to Review so that the version waits for approval.
                await _updateStatus.Handle(
                    new UpdateDocVersionStatusCommand(projectPublicId, docPublicId, curVPublicId, DocVersionStatus.Review, userId, null),
                    cancellationToken);
            }
            // Read from the database because no version DTO is available on this path; the value
            // is null if the row is not found.
            var versionNumber = await _dbContext.DocVersions
                .Where(v => v.Id == curVId)
                .Select(v => (int?)v.VersionNumber)
                .FirstOrDefaultAsync(cancellationToken);
            // The visibility reported here is the one that would be applied, but it is not written
            // to the version on this path.
            return new DocReleaseResult(
                Published:       false,
                DocPublicId:         docPublicId,
                DocVersionPublicId:     curVPublicId,
                DocVersionNumber: versionNumber,
                SyncAction:        action,
                Visibility:    visibility,
                BuildOutcome:  DocReleaseBuildOutcome.Skipped,
                SkippedReason: "approval_required");
        }

        // 6. Move to review if needed, publish, then apply the visibility.
        if (curStatus == DocVersionStatus.Draft)
            await _updateStatus.Handle(
                new UpdateDocVersionStatusCommand(projectPublicId, docPublicId, curVPublicId, DocVersionStatus.Review, userId, null),
                cancellationToken);
        // A Draft version goes Draft to Review to Published through two status calls, while a
        // Review version needs only this one. The returned DTO supplies the version number for
        // logging and the result.
        var publishedVersion = await _updateStatus.Handle(
            new UpdateDocVersionStatusCommand(projectPublicId, docPublicId, curVPublicId, DocVersionStatus.Published, userId, null),
            cancellationToken);

        // Applied after publishing, so the published version takes the visibility of the newest
        // earlier release.
        await _updateVisibility.Handle(
            new UpdateDocVersionVisibilityCommand(projectPublicId, docPublicId, curVPublicId, visibility, userId, null),
            cancellationToken);

        // 7. Build the portal if it is public + enabled, best-effort.
        var build = DocReleaseBuildOutcome.Skipped;
        // On a first release, the fallback visibility from step 5 decides this check.
        if (visibility == DocVisibility.Public && portalEnabled)
        {
            // The version is already published at this point, so a build failure is recorded in
            // the result rather than thrown.
            try
            {
                await _triggerBuild.Handle(
                    new TriggerPortalBuildCommand(projectPublicId, docPublicId, curVPublicId, userId),
                    cancellationToken);
                build = DocReleaseBuildOutcome.Started;
            }
            catch (ConflictException)
            {
                // A conflict is treated as a build already in progress, not as a failure.
                build = DocReleaseBuildOutcome.AlreadyRunning;
            }
            catch (Exception ex)
            {
                // Logged with the published version number so that the failed build can be matched
                // to its release.
                _logger.LogError(ex, "Portal build failed to start for documentation {DocPublicId} after publishing v{Version}",
                    docPublicId, publishedVersion.VersionNumber);
                // Any other exception, including cancellation, ends up here and is reported as
                // Failed.
                build = DocReleaseBuildOutcome.Failed;
            }
        }

        // SkippedReason is null on success, even when the build was skipped because the doc is not
        // public or the portal is disabled.
        return new DocReleaseResult(
            Published:       true,
            DocPublicId:         docPublicId,
            DocVersionPublicId:     curVPublicId,
            DocVersionNumber: publishedVersion.VersionNumber,
            SyncAction:        action,
            Visibility:    visibility,
            BuildOutcome:  build,
            SkippedReason: null);
    }

    /// <summary>
    /// Stop results carry no doc or version ids and always report Private visibility and a skipped
    /// build, whatever state the documentation is in.
    /// </summary>
    private static DocReleaseResult Stopped(DocReleaseSyncAction action, string reason) =>
        new(Published: false, DocPublicId: null, DocVersionPublicId: null, DocVersionNumber: null,
            SyncAction: action, Visibility: DocVisibility.Private,
            BuildOutcome: DocReleaseBuildOutcome.Skipped, SkippedReason: reason);
}
