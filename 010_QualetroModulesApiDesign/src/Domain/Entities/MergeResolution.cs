using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Records a user's saved choice for one conflicting field on a branch. An entity is identified by
/// type and public id, with the field named separately.
/// </summary>
public class MergeResolution : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }

    /// <summary>Branch this resolution belongs to.</summary>
    public long BranchId { get; private set; }

    /// <summary>Type of entity involved in the conflict (e.g., ApiEndpoint, Schema).</summary>
    public string EntityType { get; private set; } = null!;

    /// <summary>PublicId of the entity involved in conflict.</summary>
    public Guid EntityPublicId { get; private set; }

    /// <summary>Field within the entity causing conflict (e.g., "RequestBodyJson").</summary>
    public string Field { get; private set; } = null!;

    /// <summary>How the user chose to resolve this conflict.</summary>
    public MergeResolutionType ResolutionType { get; private set; }

    /// <summary>Custom value provided by the user when ResolutionType is Custom.</summary>
    public string? CustomValue { get; private set; }

    /// <summary>Timestamp when this resolution was saved.</summary>
    public DateTime CreatedAt { get; private set; }

    /// <summary>User who created this resolution.</summary>
    public long CreatedBy { get; private set; }

    private MergeResolution() { }

    /// <summary>
    /// No argument is validated. CustomValue is stored whatever ResolutionType is, and
    /// OrganizationId is left unset.
    /// </summary>
    public static MergeResolution Create(
        long branchId,
        string entityType,
        Guid entityPublicId,
        string field,
        MergeResolutionType resolutionType,
        long createdBy,
        string? customValue = null)
    {
        return new MergeResolution
        {
            BranchId = branchId,
            EntityType = entityType,
            EntityPublicId = entityPublicId,
            Field = field,
            ResolutionType = resolutionType,
            CustomValue = customValue,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }
}
