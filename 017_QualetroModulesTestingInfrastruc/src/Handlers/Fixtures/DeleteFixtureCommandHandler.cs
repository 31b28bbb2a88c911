/*
 * Deletes a fixture by public id, either within a project or within the organization library. Each
 * handler loads only a live fixture that matches the owner type and owner id, and throws
 * NotFoundException when there is none. It then calls the entity's Delete and SetModified with the
 * same user and saves once. The library handler also refuses deletion while any project import row
 * still refers to the fixture.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.DeleteFixture;
using Qualetro.Modules.Testing.Application.Commands.DeleteOrgFixture;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

// ── Project-scoped ────────────────────────────────────────────────────────────

public class DeleteFixtureCommandHandler : ICommandHandler<DeleteFixtureCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;

    public DeleteFixtureCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDb)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
    }

    public async Task Handle(DeleteFixtureCommand request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        // Matching on owner type and owner id as well as public id means a fixture belonging to
        // another project, or to the library, is reported as not found. Because deleted fixtures
        // are excluded, deleting the same fixture twice gives FIXTURE_NOT_FOUND on the second
        // call.
        var fixture = await _dbContext.Fixtures.FirstOrDefaultAsync(
            f => f.PublicId == request.FixturePublicId && f.OwnerType == Domain.Enums.FixtureOwnerType.Project
                 && f.OwnerId == projectId && !f.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Fixture not found.", "FIXTURE_NOT_FOUND");

        // Deletion goes through the entity's own Delete method and no Remove is called on the
        // DbSet, which keeps the IsDeleted filters used throughout these handlers meaningful.
        fixture.Delete(request.DeleterUserId);
        fixture.SetModified(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}

// ── Org library ───────────────────────────────────────────────────────────────

public class DeleteOrgFixtureCommandHandler : ICommandHandler<DeleteOrgFixtureCommand>
{
    private readonly TestingDbContext _dbContext;

    public DeleteOrgFixtureCommandHandler(TestingDbContext dbContext)
        => _dbContext = dbContext;

    public async Task Handle(DeleteOrgFixtureCommand request, CancellationToken cancellationToken)
    {
        var fixture = await _dbContext.Fixtures.FirstOrDefaultAsync(
            f => f.PublicId == request.FixturePublicId
                 && f.OwnerType == Domain.Enums.FixtureOwnerType.Organization
                 && f.OwnerId == request.OrganizationId && !f.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Fixture not found.", "FIXTURE_NOT_FOUND");

        // Imports are matched on the internal Id, not the public id. A single import row from any
        // project is enough to block deletion until the imports are removed.
        var hasImports = await _dbContext.ProjectFixtureImports
            .AnyAsync(i => i.FixtureId == fixture.Id, cancellationToken);
        if (hasImports)
            throw new ConflictException(
                "Fixture is still imported by one or more projects. Remove the imports first.",
                "FIXTURE_HAS_IMPORTS");

        fixture.Delete(request.DeleterUserId);
        fixture.SetModified(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
