/*
 * Resolves three public ids in a chain, each lookup scoped by the previous result, so a version is
 * found only under its documentation and that documentation only under its project. Soft-deleted
 * documentation or versions count as missing. Returns the internal project id with the loaded
 * version.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

internal static class DocMutationResolver
{
    /// <summary>
    /// Resolves (projectId, documentationId, versionId) from public ids, loads the DocVersion,
    /// and enforces immutability. Throws NotFound / Conflict as needed.
    /// </summary>
    public static async Task<(long ProjectId, DocVersion Version)> ResolveMutableVersionAsync(
        this DocumentationDbContext docDb,
        ProjectsDbContext projectsDb,
        Guid projectPublicId,
        Guid documentationPublicId,
        Guid versionPublicId,
        CancellationToken cancellationToken)
    {
        long projectId = await projectsDb.RequireProjectIdAsync(projectPublicId, cancellationToken);

        // Projects only the Id, since the internal key is all the version query needs.
        var documentation = await docDb.Documentations
            .Where(d => d.PublicId == documentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);
        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Filtering on DocumentationId means a version id from another documentation yields
        // VERSION_NOT_FOUND.
        var version = await docDb.DocVersions
            .FirstOrDefaultAsync(
                v => v.PublicId == versionPublicId
                     && v.DocumentationId == documentation.Id
                     && !v.IsDeleted,
                cancellationToken);
        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // Editability is decided by the entity's IsMutable; the message reports the current number
        // and status.
        if (!version.IsMutable)
            throw new ConflictException(
                $"Version v{version.VersionNumber} is {version.Status} and cannot be modified. " +
                "Only Draft or Review versions can be edited.",
                "VERSION_IMMUTABLE");

        return (projectId, version);
    }
}
