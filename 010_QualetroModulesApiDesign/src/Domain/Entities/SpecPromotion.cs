using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// History row of one promotion (or rollback) of a spec version into an environment, with the
/// OpenAPI snapshot that went live; pins record only the current state.
/// </summary>
public class SpecPromotion : Entity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public long EnvironmentId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    public long SpecVersionId { get; private set; }
    public string VersionNumber { get; private set; } = string.Empty;
    public PinSource Source { get; private set; }
    public string? OpenApiSnapshot { get; private set; }
    /// <summary>True when this promotion froze the version.</summary>
    public bool FrozeVersion { get; private set; }
    public bool IsRollback { get; private set; }
    public DateTime PromotedAt { get; private set; }
    public long? PromotedBy { get; private set; }
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }

    private SpecPromotion() { }

    /// <summary>PromotedAt is taken from the current UTC clock.</summary>
    public static SpecPromotion Create(
        long organizationId,
        long projectId,
        long environmentId,
        long apiSpecificationId,
        long specVersionId,
        string versionNumber,
        PinSource source,
        string? openApiSnapshot,
        bool frozeVersion,
        long? promotedBy,
        bool isRollback = false)
    {
        return new SpecPromotion
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            EnvironmentId = environmentId,
            ApiSpecificationId = apiSpecificationId,
            SpecVersionId = specVersionId,
            VersionNumber = versionNumber,
            Source = source,
            OpenApiSnapshot = openApiSnapshot,
            FrozeVersion = frozeVersion,
            PromotedBy = promotedBy,
            IsRollback = isRollback,
            PromotedAt = DateTime.UtcNow
        };
    }
}
