/*
 * Reorders the scenario folders that share one parent inside a project, using a list of folder
 * public ids. The project id is resolved through the projects context from the project public id
 * and organization. It scopes both the parent lookup and the sibling query, so folders of another
 * project are not found. Each listed folder gets its list index as sort order and the modifier as
 * its modified-by user, then the testing context saves.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.ReorderScenarioFolders;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class ReorderScenarioFoldersCommandHandler : ICommandHandler<ReorderScenarioFoldersCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public ReorderScenarioFoldersCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(ReorderScenarioFoldersCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Stays null when no parent is given, which makes the sibling query select top-level
        // folders, since EF Core translates equality with a null value into IS NULL.
        long? parentFolderId = null;
        if (request.ParentFolderPublicId is not null)
        {
            var parent = await _dbContext.ScenarioFolders
                .Where(f => f.PublicId == request.ParentFolderPublicId.Value && f.ProjectId == projectId)
                .Select(f => new { f.Id })
                .FirstOrDefaultAsync(cancellationToken);

            if (parent is null)
                throw new NotFoundException("Parent folder not found.", "PARENT_FOLDER_NOT_FOUND");

            parentFolderId = parent.Id;
        }

        var existing = await _dbContext.ScenarioFolders
            .Where(f => f.ProjectId == projectId && f.ParentFolderId == parentFolderId)
            .ToListAsync(cancellationToken);

        var byPublicId = existing.ToDictionary(f => f.PublicId);

        // Lookup and update run in one pass, but a missing id throws before SaveChangesAsync, so
        // no new order is persisted.
        for (var i = 0; i < request.FolderPublicIds.Count; i++)
        {
            if (!byPublicId.TryGetValue(request.FolderPublicIds[i], out var folder))
                throw new NotFoundException($"Folder '{request.FolderPublicIds[i]}' not found in this parent.", "SCENARIO_FOLDER_NOT_FOUND");

            folder.UpdateSortOrder(i);
            folder.SetModified(request.ModifierUserId);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
