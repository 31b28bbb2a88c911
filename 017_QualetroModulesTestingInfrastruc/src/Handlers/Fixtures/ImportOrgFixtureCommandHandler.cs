/*
 * Imports an organization-owned fixture into a project by saving a ProjectFixtureImport link row,
 * not a copy of the fixture. It resolves the internal project id, then loads the fixture, limited
 * to the requesting organization. Three checks run in order before anything is written: the
 * fixture must not already be imported into the project, and its effective name must not clash
 * with the project's own fixtures or with the name another import is known by. After saving, it
 * returns a DTO built from both the new import and the organization fixture.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.ImportOrgFixture;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

public class ImportOrgFixtureCommandHandler(
    TestingDbContext dbContext,
    ProjectsDbContext projectsDb,
    IFixtureContentService contentService)
    : ICommandHandler<ImportOrgFixtureCommand, ProjectFixtureImportDto>
{
    private readonly TestingDbContext _dbContext = dbContext;
    private readonly ProjectsDbContext _projectsDb = projectsDb;
    private readonly IFixtureContentService _contentService = contentService;

    public async Task<ProjectFixtureImportDto> Handle(
        ImportOrgFixtureCommand request,
        CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        // The owner filters limit the lookup to the caller's organization, so a public id from
        // another organization or a soft-deleted fixture both end in not found.
        var orgFixture = await _dbContext.Fixtures.FirstOrDefaultAsync(
            f => f.PublicId == request.OrgFixturePublicId
                 && f.OwnerType == FixtureOwnerType.Organization
                 && f.OwnerId == request.OrganizationId
                 && !f.IsDeleted,
            cancellationToken);

        if (orgFixture is null)
            throw new NotFoundException("Organization fixture not found.", "ORG_FIXTURE_NOT_FOUND");

        // Each fixture can be imported only once per project, so a second import is a conflict
        // even under a different alias.
        var alreadyImported = await _dbContext.ProjectFixtureImports.AnyAsync(
            i => i.ProjectId == projectId && i.FixtureId == orgFixture.Id,
            cancellationToken);

        if (alreadyImported)
            throw new ConflictException(
                "This organization fixture is already imported into the project.",
                "FIXTURE_IMPORT_DUPLICATE");

        // The effective name is what the fixture will be called inside the project: an alias of "
        // users  " becomes "users", and a null or whitespace alias falls back to the organization
        // fixture's own name.
        var effectiveName = string.IsNullOrWhiteSpace(request.Alias)
            ? orgFixture.Name
            : request.Alias.Trim();

        // Compares against the project's own non-deleted fixtures, so an import cannot take a name
        // already used by a native project fixture.
        var nameConflict = await _dbContext.Fixtures.AnyAsync(
            f => f.OwnerType == (int)FixtureOwnerType.Project
                 && f.OwnerId == projectId
                 && f.Name == effectiveName
                 && !f.IsDeleted,
            cancellationToken);

        if (nameConflict)
            throw new ConflictException(
                $"A project fixture named '{effectiveName}' already exists. Choose a different alias.",
                "FIXTURE_IMPORT_NAME_CONFLICT");

        // Joining imports to their fixtures lets an import without an alias count under its
        // original name, so an existing "users" import with no alias blocks a new alias "users".
        var aliasConflict = await _dbContext.ProjectFixtureImports
            .Where(i => i.ProjectId == projectId)
            .Join(
                _dbContext.Fixtures,
                i => i.FixtureId,
                f => f.Id,
                (i, f) => new { i.Alias, OriginalName = f.Name })
            .AnyAsync(
                x => (x.Alias ?? x.OriginalName) == effectiveName,
                cancellationToken);

        if (aliasConflict)
            throw new ConflictException(
                $"Another imported fixture already uses the name '{effectiveName}'.",
                "FIXTURE_IMPORT_NAME_CONFLICT");

        // The alias is passed here as it came in the request, while the checks above used the
        // trimmed effective name.
        var import = ProjectFixtureImport.Create(
            projectId,
            orgFixture.Id,
            request.Alias,
            request.CreatorUserId);

        _dbContext.ProjectFixtureImports.Add(import);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The response carries both the fixture's original name and the alias, and counts entries
        // in the organization fixture's stored content.
        return new ProjectFixtureImportDto(
            import.PublicId,
            orgFixture.PublicId,
            orgFixture.Name,
            import.Alias,
            _contentService.CountEntries(orgFixture.ContentJson),
            import.CreatedAt);
    }
}
