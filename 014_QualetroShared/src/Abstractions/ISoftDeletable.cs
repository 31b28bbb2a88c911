namespace Qualetro.Shared.Abstractions;

/// <summary>
/// An entity that is flagged as deleted instead of removed; hidden by the soft-delete query filter.
/// </summary>
public interface ISoftDeletable
{
    bool IsDeleted { get; }
    DateTime? DeletedAt { get; }
}
