namespace Qualetro.Shared.Abstractions;

/// <summary>
/// A module's unit of work.
/// </summary>
public interface IDbContext
{
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
