/*
 * Deletes a project's import link to a fixture. It resolves the project, finds the import by its
 * public id within that project, and removes only that link row, leaving the fixture itself
 * untouched here.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.RemoveFixtureImport;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

public class RemoveFixtureImportCommandHandler(
    TestingDbContext dbContext,
    ProjectsDbContext projectsDb)
    : ICommandHandler<RemoveFixtureImportCommand>
{
    private readonly TestingDbContext _dbContext = dbContext;
    private readonly ProjectsDbContext _projectsDb = projectsDb;

    public async Task Handle(RemoveFixtureImportCommand request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        // Matching on the project id as well as the public id means an import belonging to another
        // project is reported as not found rather than removed.
        var import = await _dbContext.ProjectFixtureImports.FirstOrDefaultAsync(
            i => i.PublicId == request.ImportPublicId && i.ProjectId == projectId,
            cancellationToken);

        if (import is null)
            throw new NotFoundException("Fixture import not found.", "FIXTURE_IMPORT_NOT_FOUND");

        // The row is deleted outright rather than soft-deleted, so the same fixture can be
        // imported again later without hitting the duplicate check.
        _dbContext.ProjectFixtureImports.Remove(import);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
