/*
 * Records which specification version is live in one environment of a project, with who pinned it
 * and through which source. Create fixes the organization, project, environment and specification.
 * After that, MoveTo only repoints the version, so the row keeps its identity while the pinned
 * version changes.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Pin row recording which published version of which spec is live in an environment.
/// </summary>
public class EnvironmentSpecPin : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public long EnvironmentId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    public long SpecVersionId { get; private set; }
    public PinSource Source { get; private set; }
    public DateTime PinnedAt { get; private set; }
    public long? PinnedBy { get; private set; }

    private EnvironmentSpecPin() { }

    public static EnvironmentSpecPin Create(
        long organizationId,
        long projectId,
        long environmentId,
        long apiSpecificationId,
        long specVersionId,
        PinSource source,
        long? pinnedBy)
    {
        return new EnvironmentSpecPin
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            EnvironmentId = environmentId,
            ApiSpecificationId = apiSpecificationId,
            SpecVersionId = specVersionId,
            Source = source,
            PinnedAt = DateTime.UtcNow,
            PinnedBy = pinnedBy
        };
    }

    /// <summary>
    /// Overwrites the previous version, source and actor, and stamps PinnedAt with the current UTC
    /// time. The earlier pin is not kept on this row.
    /// </summary>
    public void MoveTo(long specVersionId, PinSource source, long? pinnedBy)
    {
        SpecVersionId = specVersionId;
        Source = source;
        PinnedAt = DateTime.UtcNow;
        PinnedBy = pinnedBy;
    }
}
