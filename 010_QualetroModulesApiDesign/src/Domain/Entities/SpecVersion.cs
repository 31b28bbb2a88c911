/*
 * Models one version of an API specification as a status-driven lifecycle with soft deletion.
 * Create starts it in Draft, and SubmitForReview and ReturnToDraft move it between Draft and
 * Review. Publish moves either of those to Published, Deprecate and UndoDeprecation switch between
 * Published and Deprecated, and Unpublish returns an Internal-target publication to Draft. Notes
 * and changelog can change only while IsMutable holds, aliases only while Published or Deprecated,
 * and deletion is allowed only in Draft.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

public class SpecVersion : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    public string VersionNumber { get; private set; } = null!;
    public VersionStatus Status { get; private set; }
    public string? ReleaseNotes { get; private set; }
    public string? Changelog { get; private set; }
    public DateTime? PublishedAt { get; private set; }
    public DateTime? DeprecatedAt { get; private set; }
    
    /// <summary>
    /// Immutable JSON snapshot of the OpenAPI specification at the time of publishing.
    /// </summary>
    public string? OpenApiSnapshot { get; private set; }
    
    /// <summary>Last publish target used (Internal, Staging, Production).</summary>
    public PublishTarget? PublishTarget { get; private set; }

    /// <summary>Semantic alias for the version (e.g. "latest", "stable").</summary>
    public string? Alias { get; private set; }

    /// <summary>Optional sunset date for deprecated versions.</summary>
    public DateTime? SunsetAt { get; private set; }

    // ISoftDeletable
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    /// <summary>
    /// Private, so outside code must go through Create, which sets Draft status and trims the
    /// input.
    /// </summary>
    private SpecVersion() { }

    public static SpecVersion Create(long apiSpecificationId, string versionNumber, string? releaseNotes = null)
    {
        // A null, empty or whitespace-only number throws before any instance exists; the stored
        // value is trimmed, so " 2.1.0 " becomes "2.1.0".
        ArgumentException.ThrowIfNullOrWhiteSpace(versionNumber);
        
        return new SpecVersion
        {
            ApiSpecificationId = apiSpecificationId,
            VersionNumber = versionNumber.Trim(),
            Status = VersionStatus.Draft,
            ReleaseNotes = releaseNotes?.Trim()
        };
    }

    public void UpdateReleaseNotes(string? releaseNotes)
    {
        EnsureMutable();
        ReleaseNotes = releaseNotes?.Trim();
    }

    public void UpdateChangelog(string? changelog)
    {
        EnsureMutable();
        // Unlike release notes, the changelog is stored exactly as given, without trimming.
        Changelog = changelog;
    }

    public void SubmitForReview()
    {
        if (Status != VersionStatus.Draft)
            throw new InvalidOperationException("Only draft versions can be submitted for review.");
        
        Status = VersionStatus.Review;
    }

    /// <summary>
    /// Returns a review version back to draft status for further editing.
    /// </summary>
    public void ReturnToDraft()
    {
        if (Status != VersionStatus.Review)
            throw new InvalidOperationException("Only versions in review can be returned to draft.");

        Status = VersionStatus.Draft;
    }

    /// <summary>
    /// Publishes the version with an immutable OpenAPI snapshot.
    /// </summary>
    public void Publish(string openApiSnapshot, PublishTarget publishTarget)
    {
        // The snapshot is checked before the status, so a blank snapshot throws ArgumentException
        // even when the status would also reject the call. An already Published version cannot be
        // published again.
        ArgumentException.ThrowIfNullOrWhiteSpace(openApiSnapshot);

        if (Status != VersionStatus.Draft && Status != VersionStatus.Review)
            throw new InvalidOperationException("Only draft or review versions can be published.");
        
        Status = VersionStatus.Published;
        PublishedAt = DateTime.UtcNow;
        OpenApiSnapshot = openApiSnapshot;
        PublishTarget = publishTarget;
    }

    public void Deprecate()
    {
        if (Status != VersionStatus.Published)
            throw new InvalidOperationException("Only published versions can be deprecated.");
        
        Status = VersionStatus.Deprecated;
        // DeprecatedAt records when the version became Deprecated; SunsetAt is separate and is not
        // touched here.
        DeprecatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Reverts a deprecated version back to published status.
    /// </summary>
    public void UndoDeprecation()
    {
        if (Status != VersionStatus.Deprecated)
            throw new InvalidOperationException("Only deprecated versions can have their deprecation undone.");

        Status = VersionStatus.Published;
        // Clearing DeprecatedAt keeps it non-null only while the version is Deprecated.
        // PublishedAt, the snapshot and the target are kept from the original publication.
        DeprecatedAt = null;
    }

    /// <summary>
    /// Unpublishes an Internal-target version, reverting it to Draft status.
    /// Clears the OpenApiSnapshot, PublishedAt, PublishTarget and Alias fields.
    /// </summary>
    public void Unpublish()
    {
        if (Status != VersionStatus.Published)
            throw new InvalidOperationException("Only published versions can be unpublished.");

        // Enums.PublishTarget names the enum type, because the bare name here would bind to this
        // class's PublishTarget property. A null target also fails this test.
        if (PublishTarget != Enums.PublishTarget.Internal)
            throw new InvalidOperationException("Only versions published to Internal target can be unpublished.");

        // Everything Publish set is cleared, and the alias with it, so a later Publish starts
        // fresh. Release notes, changelog and SunsetAt are kept.
        Status = VersionStatus.Draft;
        PublishedAt = null;
        OpenApiSnapshot = null;
        PublishTarget = null;
        Alias = null;
    }

    public void Delete(long? deletedBy = null)
    {
        // Soft delete: only the flags change and nothing is removed. Calling this again on a
        // deleted draft passes the check and overwrites DeletedAt and DeletedBy.
        if (Status != VersionStatus.Draft)
            throw new InvalidOperationException("Only draft versions can be deleted.");
        
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    /// <summary>Sets or clears the semantic alias for this version.</summary>
    public void SetAlias(string? alias)
    {
        // A non-null alias is validated and set, and null clears it; both paths require Published
        // or Deprecated status.
        if (alias is not null)
        {
            if (Status is not (VersionStatus.Published or VersionStatus.Deprecated))
                throw new InvalidOperationException("Aliases can only be set on published or deprecated versions.");

            // Trimming comes first, so a whitespace-only alias fails as empty and the 50-character
            // limit counts only the trimmed text; " stable " is stored as "stable".
            alias = alias.Trim();
            if (string.IsNullOrWhiteSpace(alias))
                throw new ArgumentException("Alias cannot be empty.", nameof(alias));

            if (alias.Length > 50)
                throw new ArgumentException("Alias must not exceed 50 characters.", nameof(alias));

            // Reserved words check
            string[] reserved = ["latest", "current"];
            // The comparison ignores case, so "Latest" and "CURRENT" are rejected too.
            if (reserved.Contains(alias, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException($"'{alias}' is a reserved word and cannot be used as an alias.", nameof(alias));
        }
        else
        {
            // Removing an alias is permitted on published or deprecated versions
            if (Status is not (VersionStatus.Published or VersionStatus.Deprecated))
                throw new InvalidOperationException("Aliases can only be modified on published or deprecated versions.");
        }

        Alias = alias;
    }

    /// <summary>Sets or clears the sunset date for this version.</summary>
    public void SetSunsetAt(DateTime? sunsetAt)
    {
        // There is no status, range or ordering check, so any date, past or future, can be set or
        // cleared in any status.
        SunsetAt = sunsetAt;
    }

    public bool IsMutable => Status is VersionStatus.Draft or VersionStatus.Review;

    private void EnsureMutable()
    {
        if (!IsMutable)
            throw new InvalidOperationException("Published or deprecated versions cannot be modified.");
    }
}
