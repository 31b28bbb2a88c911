/*
 * Lists every import of a non-deleted fixture into one project, each with both public IDs, the
 * fixture name, the import alias, creation time and an entry count. The project ID is resolved
 * first from the organization and public project ID. Imports for that project are then joined to
 * fixtures and sorted by fixture name. Entry counts are computed in memory from each row's content
 * JSON.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetProjectFixtureImports;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

/// <summary>
/// Lists all fixtures imported into a project, resolving fixture public IDs.
/// Loads the fixture content alongside each import so the entry count can be computed.
/// </summary>
public class GetProjectFixtureImportsQueryHandler : IQueryHandler<GetProjectFixtureImportsQuery, ProjectFixtureImportListDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;
    private readonly IFixtureContentService _contentService;

    public GetProjectFixtureImportsQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDb, IFixtureContentService contentService)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
        _contentService = contentService;
    }

    public async Task<ProjectFixtureImportListDto> Handle(GetProjectFixtureImportsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        var rows = await _dbContext.ProjectFixtureImports
            .AsNoTracking()
            .Where(i => i.ProjectId == projectId)
            .Join(
                _dbContext.Fixtures.AsNoTracking().Where(f => !f.IsDeleted),
                i => i.FixtureId,
                f => f.Id,
                (i, f) => new
                {
                    ImportPublicId = i.PublicId,
                    FixturePublicId = f.PublicId,
                    f.Name,
                    i.Alias,
                    f.ContentJson,
                    i.CreatedAt,
                })
            .OrderBy(r => r.Name)
            .ToListAsync(cancellationToken);

        // Counting runs per row after ToListAsync, so ContentJson is loaded for every import and
        // handed to the content service outside the database query.
        var dtos = rows.Select(r => new ProjectFixtureImportDto(
            r.ImportPublicId,
            r.FixturePublicId,
            r.Name,
            r.Alias,
            _contentService.CountEntries(r.ContentJson),
            r.CreatedAt)).ToList();

        // No paging is applied; the result holds all matching imports.
        return new ProjectFixtureImportListDto(dtos);
    }
}
