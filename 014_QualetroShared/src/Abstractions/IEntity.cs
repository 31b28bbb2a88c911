namespace Qualetro.Shared.Abstractions;

/// <summary>
/// An entity with a database identity (<see cref="Id"/>) and an id that is safe to expose
/// (<see cref="PublicId"/>).
/// </summary>
public interface IEntity
{
    long Id { get; }
    Guid PublicId { get; }
}
