namespace Qualetro.Shared.Authorization;

/// <summary>
/// Resolves a sub-resource's public id to the internal id of its project within one organization;
/// null when it does not exist there. Implementations carry <see cref="ResolvesProjectResourceAttribute"/>.
/// </summary>
public interface ISubResourceProjectResolver
{
    Task<long?> ResolveProjectIdAsync(
        ProjectScopedResource resource,
        Guid publicId,
        long organizationId,
        CancellationToken ct = default);
}
