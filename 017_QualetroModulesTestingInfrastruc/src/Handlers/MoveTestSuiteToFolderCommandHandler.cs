/*
 * Moves a test suite into a folder of the same project, or to the project root when no folder id
 * is given, and appends it to the end of the target's ordering. The project id comes from the
 * projects context and scopes both the suite lookup and the folder lookup. Folder and sort order
 * change only when the target differs from the current folder, and the suite is then marked
 * modified and saved through the testing context.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.MoveTestSuiteToFolder;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class MoveTestSuiteToFolderCommandHandler : ICommandHandler<MoveTestSuiteToFolderCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public MoveTestSuiteToFolderCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(MoveTestSuiteToFolderCommand request, CancellationToken cancellationToken)
    {
        // Both lookups below filter on this id, so a suite or folder from another project is
        // reported as not found instead of being moved.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var suite = await _dbContext.TestSuites
            .FirstOrDefaultAsync(s =>
                s.PublicId == request.SuitePublicId
                && s.ProjectId == projectId,
                cancellationToken);

        if (suite == null)
        {
            throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");
        }

        // Stays null when no folder id is supplied, and null stands for the project root.
        long? folderId = null;
        if (request.FolderPublicId.HasValue)
        {
            var folder = await _dbContext.TestSuiteFolders
                .Where(f => f.PublicId == request.FolderPublicId.Value && f.ProjectId == projectId)
                .Select(f => new { f.Id })
                .FirstOrDefaultAsync(cancellationToken);

            if (folder == null)
            {
                throw new NotFoundException("Folder not found.", "TEST_SUITE_FOLDER_NOT_FOUND");
            }

            folderId = folder.Id;
        }

        // Only update sort order when the folder actually changes
        if (folderId != suite.TestSuiteFolderId)
        {
            // The maximum covers non-deleted suites already in the target folder, or in the root
            // when folderId is null. The moving suite is not counted because its folder has not
            // changed yet.
            var maxSortOrder = await _dbContext.TestSuites
                .Where(s => s.ProjectId == projectId && s.TestSuiteFolderId == folderId && !s.IsDeleted)
                .MaxAsync(s => (int?)s.SortOrder, cancellationToken);

            // An empty target gives a null maximum, so -1 + 1 = 0 and the suite goes first. A
            // target whose highest order is 4 gives 5.
            var nextSortOrder = (maxSortOrder ?? -1) + 1;
            suite.MoveToFolder(folderId);
            suite.SetSortOrder(nextSortOrder);
        }

        // This runs even when the folder did not change, so a move to the same folder still
        // records the modifier and saves.
        suite.SetModified(request.ModifierUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
