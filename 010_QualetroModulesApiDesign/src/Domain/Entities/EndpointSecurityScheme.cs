/*
 * Attaches one shared security scheme component to an endpoint, with optional scopes and a sort
 * position. Scopes are stored as the string given, and UpdateScopes(null) removes them.
 * CloneForBranch repeats the attachment on an endpoint clone and still points at the same
 * component.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Per-endpoint attachment of a SecuritySchemeComponent. Scopes are stored as a JSON array
/// string when present (e.g. ["read", "write"]); null means no scopes.
/// </summary>
public class EndpointSecurityScheme : AuditableEntity, ISoftDeletable, IBranchableEntity
{
    public long OrganizationId { get; private set; }
    public long EndpointId { get; private set; }
    public long SecuritySchemeComponentId { get; private set; }
    public SecuritySchemeComponent? SecuritySchemeComponent { get; private set; }
    public string? Scopes { get; private set; }
    public int SortOrder { get; private set; }
    public long? BranchId { get; private set; }
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    /// <summary>
    /// SecuritySchemeComponentId has no setter, so it is fixed once Create runs. Using a different
    /// component means creating a new attachment.
    /// </summary>
    private EndpointSecurityScheme() { }

    public static EndpointSecurityScheme Create(
        long endpointId,
        long securitySchemeComponentId,
        string? scopes = null,
        int sortOrder = 0)
    {
        return new EndpointSecurityScheme
        {
            EndpointId = endpointId,
            SecuritySchemeComponentId = securitySchemeComponentId,
            Scopes = scopes,
            SortOrder = sortOrder
        };
    }

    public void UpdateScopes(string? scopes) => Scopes = scopes;

    public void UpdateSortOrder(int sortOrder) => SortOrder = sortOrder;

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    /// <summary>
    /// The component id is copied as it is, so both branches refer to one component row. Only the
    /// endpoint id and the branch id differ.
    /// </summary>
    public EndpointSecurityScheme CloneForBranch(long clonedEndpointId, long branchId)
    {
        return new EndpointSecurityScheme
        {
            EndpointId = clonedEndpointId,
            SecuritySchemeComponentId = SecuritySchemeComponentId,
            Scopes = Scopes,
            SortOrder = SortOrder,
            BranchId = branchId
        };
    }
}
