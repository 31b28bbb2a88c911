/*
 * Returns a project's scenario folders as a flat list that carries parent links. The project's
 * public id is first resolved, within the organization, to an internal id through the projects
 * context. That project's folders are then read from the testing context, each with a count of its
 * non-deleted scenarios. Internal parent ids are mapped to public ids in memory before the DTOs
 * are built.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetScenarioFolders;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetScenarioFoldersQueryHandler : IQueryHandler<GetScenarioFoldersQuery, ScenarioFolderListDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetScenarioFoldersQueryHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ScenarioFolderListDto> Handle(
        GetScenarioFoldersQuery request,
        CancellationToken cancellationToken)
    {
        // The internal id returned here scopes the folder query below, so folders from other
        // projects are never loaded.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Load all folders for the project with scenario counts
        var folderData = await _dbContext.ScenarioFolders
            .Where(f => f.ProjectId == projectId)
            .OrderBy(f => f.ParentFolderId)
            .ThenBy(f => f.SortOrder)
            .ThenBy(f => f.Name)
            .Select(f => new
            {
                f.Id,
                f.PublicId,
                f.Name,
                f.Icon,
                f.ParentFolderId,
                f.SortOrder,
                f.CreatedAt,
                f.ModifiedAt,
                ScenarioCount = _dbContext.TestScenarios
                    .Count(s => s.ScenarioFolderId == f.Id && !s.IsDeleted)
            })
            .ToListAsync(cancellationToken);

        // Build a lookup of internal id -> public id for parent resolution
        var idToPublicId = folderData.ToDictionary(f => f.Id, f => f.PublicId);

        // A folder has a null parent when it has no parent id or when its parent is not among this
        // project's loaded folders, so it appears as a root. For example, a folder whose
        // ParentFolderId is 7, where folder 7 has PublicId X, gets X as its parent.
        var items = folderData.Select(f => new ScenarioFolderDto(
            f.PublicId,
            f.Name,
            f.Icon,
            f.ParentFolderId.HasValue && idToPublicId.TryGetValue(f.ParentFolderId.Value, out var parentPublicId)
                ? parentPublicId
                : null,
            f.SortOrder,
            f.ScenarioCount,
            f.CreatedAt,
            f.ModifiedAt
        )).ToList();

        // The list is not paged, so the total is simply the number of folders returned.
        return new ScenarioFolderListDto(items, items.Count);
    }
}
