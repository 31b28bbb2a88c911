namespace Qualetro.Shared.Abstractions;

/// <summary>
/// Base entity with audit stamps and a row version. <see cref="Data.AuditableDbContext"/> calls
/// <see cref="SetCreated"/> / <see cref="SetModified"/> on save with the user already recorded.
/// </summary>
public abstract class AuditableEntity : Entity, IAuditableEntity, IConcurrent
{
    public DateTime CreatedAt { get; protected set; } = DateTime.UtcNow;

    public long? CreatedBy { get; protected set; }

    public DateTime? ModifiedAt { get; protected set; }

    public long? ModifiedBy { get; protected set; }

    public byte[] RowVersion { get; set; } = [];

    /// <summary>Stamps creation time (now, UTC) and the creating user.</summary>
    public void SetCreated(long? userId = null)
    {
        CreatedAt = DateTime.UtcNow;
        CreatedBy = userId;
    }

    /// <summary>Stamps modification time (now, UTC) and the modifying user.</summary>
    public void SetModified(long? userId = null)
    {
        ModifiedAt = DateTime.UtcNow;
        ModifiedBy = userId;
    }
}
