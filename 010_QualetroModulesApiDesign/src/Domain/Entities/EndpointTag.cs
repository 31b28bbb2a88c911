/*
 * Stores display metadata for a tag used to group endpoints in a specification: name, description,
 * icon and ordering. Names are checked for blanks and then trimmed on Create and Update. Order
 * starts at 0 and changes only through SetOrder.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Manifest metadata for an endpoint grouping: tag description, icon, and sort order.
/// </summary>
public class EndpointTag : AuditableEntity, ISoftDeletable
{
    public long OrganizationId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    public long? SpecVersionId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public int Order { get; private set; }
    public string? Icon { get; private set; }
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }
    public ApiSpecification? ApiSpecification { get; private set; }

    private EndpointTag() { }

    public static EndpointTag Create(long apiSpecificationId, string name, string? description = null, string? icon = null, long? specVersionId = null)
    {
        // The blank check runs on the raw name, so "   " throws while "  Users " is stored as
        // "Users".
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return new EndpointTag
        {
            ApiSpecificationId = apiSpecificationId,
            SpecVersionId = specVersionId,
            Name = name.Trim(),
            Description = description,
            Order = 0,
            Icon = icon
        };
    }

    /// <summary>
    /// Order and SpecVersionId are kept. A null description or icon clears that field.
    /// </summary>
    public void Update(string name, string? description, string? icon)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name.Trim();
        Description = description;
        Icon = icon;
    }

    public void SetDescription(string? description) => Description = description;
    public void SetOrder(int order) => Order = order;
    public void SetSpecVersion(long specVersionId) => SpecVersionId = specVersionId;

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
