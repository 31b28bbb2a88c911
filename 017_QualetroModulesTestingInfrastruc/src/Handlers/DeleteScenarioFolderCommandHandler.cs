/*
 * Deletes a scenario folder inside a project resolved from the request's project public id and
 * organization, first moving the folder's direct subfolders and scenarios up to the folder's own
 * parent. Because the resolved project id also scopes the folder lookup, a folder from another
 * project is reported as not found. All moves and the deletion are tracked on one TestingDbContext
 * and written by a single SaveChangesAsync call at the end.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.DeleteScenarioFolder;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class DeleteScenarioFolderCommandHandler : ICommandHandler<DeleteScenarioFolderCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public DeleteScenarioFolderCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(DeleteScenarioFolderCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var folder = await _dbContext.ScenarioFolders
            .FirstOrDefaultAsync(f => f.PublicId == request.FolderPublicId && f.ProjectId == projectId, cancellationToken);

        if (folder == null)
        {
            throw new NotFoundException("Folder not found.", "SCENARIO_FOLDER_NOT_FOUND");
        }

        // Move child folders to parent
        var childFolders = await _dbContext.ScenarioFolders
            .Where(f => f.ParentFolderId == folder.Id)
            .ToListAsync(cancellationToken);

        // Only direct children are queried; deeper folders keep pointing at their own parent,
        // which is one of these children, so each subtree moves up one level intact.
        foreach (var child in childFolders)
        {
            child.MoveTo(folder.ParentFolderId);
            child.SetModified(request.ModifierUserId);
        }

        // Move scenarios to parent folder
        var scenarios = await _dbContext.TestScenarios
            .Where(s => s.ScenarioFolderId == folder.Id)
            .ToListAsync(cancellationToken);

        foreach (var scenario in scenarios)
        {
            scenario.MoveToFolder(folder.ParentFolderId);
            scenario.SetModified(request.ModifierUserId);
        }

        // Delete the folder
        folder.Delete(request.ModifierUserId);

        // Nothing is written before this call, so an exception earlier leaves the folder, its
        // children and its scenarios as they were.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
