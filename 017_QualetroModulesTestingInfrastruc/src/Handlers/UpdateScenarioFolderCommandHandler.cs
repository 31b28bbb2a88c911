/*
 * Renames or re-icons a scenario folder inside a project of the caller's organization and returns
 * it as a DTO. The project's public id is first resolved to its internal id, which scopes both the
 * folder lookup and the sibling-name check. After saving, two extra queries fill in the DTO: the
 * number of live scenarios directly in the folder and the parent folder's public id, which stays
 * null for a root folder.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.UpdateScenarioFolder;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class UpdateScenarioFolderCommandHandler(
    TestingDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : ICommandHandler<UpdateScenarioFolderCommand, ScenarioFolderDto>
{
    public async Task<ScenarioFolderDto> Handle(UpdateScenarioFolderCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        var folder = await dbContext.ScenarioFolders
            .FirstOrDefaultAsync(f => f.PublicId == request.FolderPublicId && f.ProjectId == projectId, cancellationToken)
            ?? throw new NotFoundException("Folder not found.", "SCENARIO_FOLDER_NOT_FOUND");

        // A null Name skips the uniqueness check entirely. The name is trimmed before comparing,
        // so "  Smoke " against a current name of "Smoke" counts as unchanged and no query runs.
        if (request.Name is not null)
        {
            var trimmedName = request.Name.Trim();
            if (!string.Equals(trimmedName, folder.Name, StringComparison.Ordinal))
            {
                // Only folders with the same parent are compared, so equal names under different
                // parents are allowed. The folder itself is excluded by Id. Root folders, whose
                // ParentFolderId is null, are compared with other root folders under EF Core's
                // default null semantics.
                var nameExists = await dbContext.ScenarioFolders.AnyAsync(
                    f => f.ProjectId == projectId && f.ParentFolderId == folder.ParentFolderId && f.Id != folder.Id && f.Name == trimmedName,
                    cancellationToken);

                if (nameExists)
                    throw new ConflictException($"A folder named '{trimmedName}' already exists in this location.", "SCENARIO_FOLDER_NAME_EXISTS");
            }
        }

        folder.Update(request.Name, request.Icon);
        folder.SetModified(request.ModifierUserId);
        await dbContext.SaveChangesAsync(cancellationToken);

        var scenarioCount = await dbContext.TestScenarios
            .CountAsync(s => s.ScenarioFolderId == folder.Id && !s.IsDeleted, cancellationToken);

        Guid? parentFolderPublicId = null;
        if (folder.ParentFolderId.HasValue)
        {
            parentFolderPublicId = await dbContext.ScenarioFolders
                .Where(f => f.Id == folder.ParentFolderId.Value)
                .Select(f => (Guid?)f.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        return new ScenarioFolderDto(
            folder.PublicId,
            folder.Name,
            folder.Icon,
            parentFolderPublicId,
            folder.SortOrder,
            scenarioCount,
            folder.CreatedAt,
            folder.ModifiedAt);
    }
}
