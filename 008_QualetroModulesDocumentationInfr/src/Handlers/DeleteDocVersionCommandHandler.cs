/*
 * Discards one version of a project's documentation. It resolves the project, confirms the
 * documentation belongs to that project, loads the version, rejects versions that are not mutable
 * and saves the result of the version's Delete call. Each lookup narrows the next, so a version
 * from another project or another documentation is reported as not found.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.DeleteDocVersion;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class DeleteDocVersionCommandHandler(DocumentationDbContext dbContext, ProjectsDbContext projectsDbContext)
    : ICommandHandler<DeleteDocVersionCommand>
{
    public async Task Handle(DeleteDocVersionCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Read without tracking and projected to the Id only, because this row just scopes the
        // version query. Documentation already marked deleted counts as missing.
        var documentation = await dbContext.Documentations
            .AsNoTracking()
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Unlike the query above, this one is tracked, so SaveChangesAsync detects the changes
        // that Delete makes.
        var version = await dbContext.DocVersions
            .FirstOrDefaultAsync(v => v.PublicId == request.VersionPublicId
                                      && v.DocumentationId == documentation.Id
                                      && !v.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // Checked before Delete, so an immutable version is left untouched and nothing is saved.
        if (!version.IsMutable)
            throw new ConflictException(
                $"Version v{version.VersionNumber} is {version.Status} and cannot be discarded. " +
                $"Only Draft or Review versions can be discarded.",
                "VERSION_NOT_MUTABLE");

        version.Delete(request.DeletedByUserId);
        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
