/*
 * Answers a folder-list query for one project. It resolves the request's project public id and
 * organization to an internal project id through the projects context. It then loads that
 * project's test suite folders from the testing context, each with a count of its suites not
 * marked deleted. Internal parent ids are mapped back to public ids in memory, so the result
 * carries only public ids.
 */
using Qualetro.Shared.CQRS;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetTestSuiteFolders;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetTestSuiteFoldersQueryHandler : IQueryHandler<GetTestSuiteFoldersQuery, TestSuiteFolderListDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetTestSuiteFoldersQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<TestSuiteFolderListDto> Handle(GetTestSuiteFoldersQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        
        // Folders come back grouped by parent, then by sort order, with the name breaking ties,
        // and the suite count runs as a subquery in the same database query.
        var folders = await _dbContext.TestSuiteFolders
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
                SuiteCount = _dbContext.TestSuites.Count(s => s.TestSuiteFolderId == f.Id && !s.IsDeleted)
            })
            .ToListAsync(cancellationToken);

        // Maps the internal ids of the loaded folders to their public ids, so parent links can be
        // translated without another query.
        var idToPublicId = folders.ToDictionary(f => f.Id, f => f.PublicId);

        // If a folder's parent id is not among the loaded folders, its parent becomes null and it
        // appears at root level; a parent with Id 7 and PublicId "abc" yields "abc".
        var items = folders.Select(f => new TestSuiteFolderDto(
            f.PublicId,
            f.Name,
            f.Icon,
            f.ParentFolderId.HasValue && idToPublicId.TryGetValue(f.ParentFolderId.Value, out var ppid) ? ppid : null,
            f.SortOrder,
            f.SuiteCount,
            f.CreatedAt,
            f.ModifiedAt
        )).ToList();

        // The total equals the item count because nothing is paged.
        return new TestSuiteFolderListDto(items, items.Count);
    }
}
