namespace Qualetro.Shared.Abstractions;

/// <summary>
/// An entity that records when and by whom it was created and last modified.
/// </summary>
public interface IAuditableEntity
{
    DateTime CreatedAt { get; }
    long? CreatedBy { get; }
    DateTime? ModifiedAt { get; }
    long? ModifiedBy { get; }
}
