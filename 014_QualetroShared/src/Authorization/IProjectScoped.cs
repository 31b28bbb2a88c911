namespace Qualetro.Shared.Authorization;

/// <summary>
/// A request that acts on one project, named by its public id; read by
/// <see cref="RequireProjectAccessAttribute"/> and the API-key project scope check.
/// </summary>
public interface IProjectScoped
{
    Guid ProjectPublicId { get; }
}
