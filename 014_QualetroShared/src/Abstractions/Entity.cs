namespace Qualetro.Shared.Abstractions;

/// <summary>
/// Base entity: internal identity key plus a public id generated at construction.
/// </summary>
public abstract class Entity : IEntity
{
    public long Id { get; protected set; }

    public Guid PublicId { get; protected set; } = Guid.NewGuid();
}
