using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// One header of a request config; disabled headers are kept but not sent.
/// </summary>
public class RequestHeader : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long RequestConfigId { get; private set; }
    public string Name { get; private set; } = null!;
    public string Value { get; private set; } = null!;
    public bool IsEnabled { get; private set; } = true;
    /// <summary>
    /// Defaults to 0, so headers created without an order share the same position.
    /// </summary>
    public int Order { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    public RequestConfig RequestConfig { get; private set; } = null!;

    private RequestHeader() { } // EF Core constructor

    public static RequestHeader Create(long requestConfigId, string name, string value, bool isEnabled = true, int order = 0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // A null value is stored as an empty string, so Value is never null; only the name must be
        // non-blank.
        return new RequestHeader
        {
            RequestConfigId = requestConfigId,
            Name = name,
            Value = value ?? string.Empty,
            IsEnabled = isEnabled,
            Order = order
        };
    }

    /// <summary>
    /// Order is left alone here and changes only through UpdateOrder.
    /// </summary>
    public void Update(string name, string value, bool isEnabled)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
        Value = value ?? string.Empty;
        IsEnabled = isEnabled;
    }

    public void UpdateOrder(int order)
    {
        Order = order;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
