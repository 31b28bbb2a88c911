namespace Qualetro.Shared.Abstractions;

/// <summary>
/// An entity with branch copies; rows with a null <see cref="BranchId"/> are the base rows.
/// </summary>
public interface IBranchableEntity
{
    long? BranchId { get; }
}
