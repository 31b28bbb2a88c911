/*
 * Maps a project's public Guid to its internal numeric Id through extension methods on
 * ProjectsDbContext. Each lookup first tries the request-scoped cache the context may carry, and
 * otherwise queries non-deleted projects without change tracking. The Require variants await the
 * matching Try variant and turn a null result into a NotFoundException with code
 * PROJECT_NOT_FOUND. Overloads that take an organization id also pass it to the cache lookup and
 * filter the query by it.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Data;

public static class ProjectResolutionExtensions
{
    /// <summary>Returns null when no matching (non-deleted) project exists.</summary>
    public static Task<long?> TryResolveProjectIdAsync(
        this ProjectsDbContext db,
        Guid projectPublicId,
        CancellationToken cancellationToken = default)
    {
        // The cache is optional and is null when not injected, so the null-conditional skips it; a
        // hit returns an already-completed task without touching the database.
        if (db.RequestProjectCache?.TryGet(projectPublicId) is { } cached)
            return Task.FromResult<long?>(cached);

        // Projecting to long? makes FirstOrDefaultAsync yield null instead of 0 when no row
        // matches. The result found here is not added to the cache.
        return db.Projects.AsNoTracking()
            .Where(p => p.PublicId == projectPublicId && !p.IsDeleted)
            .Select(p => (long?)p.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>Resolves the internal project Id or throws NotFoundException.</summary>
    public static async Task<long> RequireProjectIdAsync(
        this ProjectsDbContext db,
        Guid projectPublicId,
        CancellationToken cancellationToken = default)
    {
        var id = await db.TryResolveProjectIdAsync(projectPublicId, cancellationToken);
        // Null covers both a missing and a soft-deleted project, so callers cannot tell the two
        // apart.
        if (id is null)
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        return id.Value;
    }

    public static Task<long?> TryResolveProjectIdAsync(
        this ProjectsDbContext db,
        Guid projectPublicId,
        long organizationId,
        CancellationToken cancellationToken = default)
    {
        if (db.RequestProjectCache?.TryGet(projectPublicId, organizationId) is { } cached)
            return Task.FromResult<long?>(cached);

        // A project that exists but belongs to another organization resolves to null, exactly like
        // a missing one.
        return db.Projects.AsNoTracking()
            .Where(p => p.PublicId == projectPublicId
                     && p.OrganizationId == organizationId
                     && !p.IsDeleted)
            .Select(p => (long?)p.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public static async Task<long> RequireProjectIdAsync(
        this ProjectsDbContext db,
        Guid projectPublicId,
        long organizationId,
        CancellationToken cancellationToken = default)
    {
        var id = await db.TryResolveProjectIdAsync(projectPublicId, organizationId, cancellationToken);
        if (id is null)
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        return id.Value;
    }
}
