using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.ReorderTestSuites;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Handler for ReorderTestSuitesCommand.
/// Validates that every requested suite id actually lives inside the target folder
/// (null folder = project root) and is a member of the same project's hierarchy,
/// then assigns SortOrder 0..N-1 in the requested sequence.
/// Suites in the folder that are NOT mentioned in the request keep their current SortOrder,
/// so the caller can send only a partial list.
/// </summary>
public class ReorderTestSuitesCommandHandler : ICommandHandler<ReorderTestSuitesCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public ReorderTestSuitesCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(ReorderTestSuitesCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        long? parentFolderId = null;
        if (request.ParentFolderPublicId.HasValue)
        {
            // Filtering by ProjectId as well rejects a folder public id belonging to another
            // project as not found.
            var folder = await _dbContext.TestSuiteFolders
                .Where(f => f.PublicId == request.ParentFolderPublicId.Value && f.ProjectId == projectId)
                .Select(f => new { f.Id })
                .FirstOrDefaultAsync(cancellationToken);
            if (folder is null)
                throw new NotFoundException("Parent folder not found.", "PARENT_FOLDER_NOT_FOUND");
            parentFolderId = folder.Id;
        }

        // A null parentFolderId matches only suites with no folder, so a null request folder
        // reorders the project root rather than every suite in the project.
        var peersInFolder = await _dbContext.TestSuites
            .Where(s => s.ProjectId == projectId && s.TestSuiteFolderId == parentFolderId)
            .ToListAsync(cancellationToken);

        // ToDictionary throws if two peers share a PublicId.
        var byPublicId = peersInFolder.ToDictionary(s => s.PublicId);

        for (var i = 0; i < request.SuiteIds.Count; i++)
        {
            var suiteId = request.SuiteIds[i];
            // Any id outside this folder aborts the whole request before SaveChanges, so no
            // partial reorder is stored.
            if (!byPublicId.TryGetValue(suiteId, out var suite))
                throw new NotFoundException($"Test suite {suiteId} not found in target folder.", "TEST_SUITE_NOT_IN_FOLDER");

            // SortOrder is the index in the request, so [C, A] gives C=0, A=1; unlisted peers keep
            // their old values and may share these numbers.
            suite.SetSortOrder(i);
            suite.SetModified(request.ModifierUserId);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
