/*
 * Moves one documentation version between workflow statuses. Archived is rejected at once; then
 * the project public ID is resolved through the projects context, and the non-deleted
 * documentation and version are loaded, scoped to that project. The requested transition is
 * checked against an allowed set, and the matching entity method is applied. Publishing also
 * checks approval when the parent documentation requires it, archives a version already published
 * for the same documentation, and attaches a freshly built search index. All changes go out in a
 * single SaveChangesAsync call, with an optional row-version check, and the result comes back as a
 * DTO.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.UpdateDocVersionStatus;
using Qualetro.Modules.Documentation.Application.Queries.GetDocumentations;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Handles UpdateDocVersionStatusCommand with strict workflow enforcement.
///
/// Valid transitions:
///   Draft → Review
///   Review → Draft
///   Review → Published: requires approval when the documentation demands it, auto-archives existing Published, builds search index
///   Published → Archived: not allowed via this command (auto-archived on new publish)
/// </summary>
public class UpdateDocVersionStatusCommandHandler : ICommandHandler<UpdateDocVersionStatusCommand, DocVersionDto>
{
    private readonly DocumentationDbContext _dbContext;
    /// <summary>
    /// In this handler the projects context is used only to turn the project public ID into an
    /// internal ID.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    /// <summary>
    /// Used only on the publish path, to build the index stored on the newly published version.
    /// </summary>
    private readonly SearchIndexBuilder _searchIndexBuilder;

    public UpdateDocVersionStatusCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        SearchIndexBuilder searchIndexBuilder)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _searchIndexBuilder = searchIndexBuilder;
    }

    /// <summary>
    /// Every rejection throws before SaveChangesAsync, so a failed request writes nothing.
    /// </summary>
    public async Task<DocVersionDto> Handle(
        UpdateDocVersionStatusCommand request,
        CancellationToken cancellationToken)
    {
        // Archived status is set automatically and cannot be requested manually
        if (request.TargetStatus == DocVersionStatus.Archived)
        {
            throw new ConflictException(
                "Archived status is set automatically when a new version is published. It cannot be set manually.",
                "ARCHIVED_NOT_MANUAL");
        }

        // Resolve project by public ID → internal ID using extension method
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Filtering on the resolved project ID makes a documentation from another project look the
        // same as a missing or deleted one. Only Id is selected, because later steps need nothing
        // else except when publishing.
        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
        {
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");
        }

        // Matching on DocumentationId ties the version to the documentation found above, so a
        // version of another documentation gives VERSION_NOT_FOUND.
        var version = await _dbContext.DocVersions
            .FirstOrDefaultAsync(v => v.PublicId == request.VersionPublicId
                && v.DocumentationId == documentation.Id
                && !v.IsDeleted, cancellationToken);

        if (version is null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        // ────────────────────────────────────────────
        //  Validate the transition
        // ────────────────────────────────────────────

        var isValidTransition = (from: version.Status, to: request.TargetStatus) switch
        {
            (DocVersionStatus.Draft, DocVersionStatus.Review) => true,
            (DocVersionStatus.Review, DocVersionStatus.Draft) => true,
            (DocVersionStatus.Review, DocVersionStatus.Published) => true,
            _ => false,
        };

        // Any pair not listed is rejected here, for example Draft to Published, Published to
        // Draft, or Review to Review.
        if (!isValidTransition)
        {
            throw new ConflictException(
                $"Cannot change version status from {version.Status} to {request.TargetStatus}. " +
                "The valid flow is Draft → Review → Published.",
                "INVALID_STATUS_TRANSITION");
        }

        // Only Review, Draft or Published can reach this switch, because Archived was rejected at
        // the start and the transition check above filters the rest.
        switch (request.TargetStatus)
        {
            case DocVersionStatus.Review:
                version.SubmitForReview();
                break;

            case DocVersionStatus.Draft:
                version.ReturnToDraft();
                break;

            case DocVersionStatus.Published:
                // The documentation is queried again as a full entity because the first query
                // selected only Id. If this returns null, the pattern does not match and the
                // approval check is skipped.
                var parentDoc = await _dbContext.Documentations
                    .FirstOrDefaultAsync(d => d.Id == documentation.Id && !d.IsDeleted, cancellationToken);
                if (parentDoc is { RequireApproval: true } && version.ApprovedAt is null)
                {
                    throw new ConflictException(
                        "This version requires approval before publishing. Please have an authorized approver approve the version first.",
                        "APPROVAL_REQUIRED");
                }

                // The query runs against the stored status, so it finds the old Published version
                // and not the one in Review. For example, if v1 is Published and v2 is published
                // now, v1 becomes Archived and v2 becomes Published in the same save.
                var existingPublished = await _dbContext.DocVersions
                    .FirstOrDefaultAsync(v => v.DocumentationId == documentation.Id
                        && v.Status == DocVersionStatus.Published
                        && !v.IsDeleted, cancellationToken);

                if (existingPublished is not null)
                {
                    existingPublished.Archive();
                    existingPublished.SetModified(request.ModifiedByUserId);
                }

                version.Publish();

                // If building the index throws, nothing is saved, including the archive of the
                // previous version.
                var searchIndex = await _searchIndexBuilder.BuildIndexAsync(version.Id, cancellationToken);
                version.SetSearchIndex(searchIndex);
                break;
        }

        // Runs on every path, so the modifier is stamped for review, draft and publish alike.
        version.SetModified(request.ModifiedByUserId);

        if (request.ExpectedRowVersion is not null)
        {
            // When the caller sends an expected row version, it replaces the loaded original
            // value, so EF Core checks it against the stored value on update if RowVersion is a
            // concurrency token. When the caller sends none, the loaded value stands.
            _dbContext.Entry(version).Property(v => v.RowVersion).OriginalValue = request.ExpectedRowVersion;
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The RowVersion bytes are returned as Base64 text.
        return new DocVersionDto(
            version.PublicId,
            version.VersionNumber,
            version.Status,
            version.Visibility,
            version.PublishedAt,
            version.CreatedAt,
            Convert.ToBase64String(version.RowVersion));
    }
}
