using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// A review item telling that an artifact built from a spec (mock rule, test case, monitor) may be
/// out of date after a change of the given kind; open until ResolvedAt is set.
/// </summary>
public class ArtifactSyncReview : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    public long SpecVersionId { get; private set; }
    public ArtifactSurface Surface { get; private set; }
    public Guid ArtifactPublicId { get; private set; }
    public string ArtifactName { get; private set; } = string.Empty;
    public string ChangeKind { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;
    public string? EndpointPath { get; private set; }
    public string? EndpointMethod { get; private set; }
    public DateTime DetectedAt { get; private set; }
    public DateTime? ResolvedAt { get; private set; }
    public long? ResolvedBy { get; private set; }

    private ArtifactSyncReview() { }

    /// <summary>DetectedAt is taken from the current UTC clock.</summary>
    public static ArtifactSyncReview Create(
        long organizationId,
        long projectId,
        long apiSpecificationId,
        long specVersionId,
        ArtifactSurface surface,
        Guid artifactPublicId,
        string artifactName,
        string changeKind,
        string description,
        string? endpointPath = null,
        string? endpointMethod = null)
    {
        return new ArtifactSyncReview
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ApiSpecificationId = apiSpecificationId,
            SpecVersionId = specVersionId,
            Surface = surface,
            ArtifactPublicId = artifactPublicId,
            ArtifactName = artifactName,
            ChangeKind = changeKind,
            Description = description,
            EndpointPath = endpointPath,
            EndpointMethod = endpointMethod,
            DetectedAt = DateTime.UtcNow
        };
    }

    public void Resolve(long? resolvedBy)
    {
        ResolvedAt = DateTime.UtcNow;
        ResolvedBy = resolvedBy;
    }
}
