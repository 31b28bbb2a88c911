/*
 * Appends a new numbered version to a project's documentation. The project public id is turned
 * into an internal id, and the documentation is looked up by its public id within that project.
 * The next version number is one above the highest among the documentation's non-deleted versions.
 * The version is created, stamped with the creating user and saved in a single SaveChanges call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.CreateDocVersion;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class CreateDocVersionCommandHandler : ICommandHandler<CreateDocVersionCommand,CreateDocVersionResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public CreateDocVersionCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<CreateDocVersionResult> Handle(
        CreateDocVersionCommand request,
        CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, cancellationToken);

        // Filtering on ProjectId as well as PublicId means a documentation belonging to another
        // project yields NotFound. Only the Id is projected, since nothing else is needed.
        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId
                     && d.ProjectId == projectId
                     && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation == null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Next version number
        var maxVersion = await _dbContext.DocVersions
            .Where(v => v.DocumentationId == documentation.Id && !v.IsDeleted)
            .MaxAsync(v => (int?)v.VersionNumber, cancellationToken) ?? 0;

        var version = DocVersion.Create(
            documentation.Id,
            maxVersion + 1);

        version.SetCreated(request.CreatedByUserId);

        _dbContext.DocVersions.Add(version);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new CreateDocVersionResult(version.PublicId, version.VersionNumber);
    }
}
