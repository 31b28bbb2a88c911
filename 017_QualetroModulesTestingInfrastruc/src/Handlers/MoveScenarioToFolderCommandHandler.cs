/*
 * Moves a test scenario into a folder, or out of any folder when no folder id is given. The
 * project id is resolved from the projects context first. The scenario and the target folder are
 * then both matched by public id and that project id, so neither can come from another project. A
 * missing scenario or folder throws NotFoundException, each with its own code, before any change
 * is made.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.MoveScenarioToFolder;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class MoveScenarioToFolderCommandHandler : ICommandHandler<MoveScenarioToFolderCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public MoveScenarioToFolderCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(MoveScenarioToFolderCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        var scenario = await _dbContext.TestScenarios
            .FirstOrDefaultAsync(
                s => s.PublicId == request.ScenarioPublicId && s.ProjectId == projectId,
                cancellationToken);

        if (scenario == null)
        {
            throw new NotFoundException("Test scenario not found.", "SCENARIO_NOT_FOUND");
        }

        // Stays null when FolderPublicId is absent, so the scenario ends up with no folder.
        long? targetFolderId = null;
        if (request.FolderPublicId.HasValue)
        {
            var targetFolder = await _dbContext.ScenarioFolders
                .Where(f => f.PublicId == request.FolderPublicId.Value && f.ProjectId == projectId)
                .Select(f => new { f.Id })
                .FirstOrDefaultAsync(cancellationToken);

            if (targetFolder == null)
            {
                throw new NotFoundException("Folder not found.", "SCENARIO_FOLDER_NOT_FOUND");
            }

            targetFolderId = targetFolder.Id;
        }

        scenario.MoveToFolder(targetFolderId);
        scenario.SetModified(request.ModifierUserId);

        // Only the testing context is saved; the projects context was only read.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
