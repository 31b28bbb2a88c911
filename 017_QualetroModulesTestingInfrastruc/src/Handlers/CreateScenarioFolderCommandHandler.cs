/*
 * Creates a scenario folder inside a project, optionally under a parent folder, and returns it as
 * a DTO. Handle resolves the project first. It then finds the parent's internal id within that
 * same project and rejects a trimmed name already used among the siblings. Finally it places the
 * folder after the highest sibling sort order and saves it through the testing context.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.CreateScenarioFolder;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class CreateScenarioFolderCommandHandler : ICommandHandler<CreateScenarioFolderCommand, ScenarioFolderDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public CreateScenarioFolderCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ScenarioFolderDto> Handle(CreateScenarioFolderCommand request, CancellationToken cancellationToken)
    {
        // Maps the public project id plus the organization id to the internal project id, which
        // scopes every folder query below.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Resolve parent folder if specified
        long? parentFolderId = null;
        Guid? parentFolderPublicId = null;
        if (request.ParentFolderPublicId.HasValue)
        {
            // Filtering on projectId as well means a parent folder from another project is
            // reported as not found. Both ids are kept: the internal one for the sibling queries
            // and the entity, the public one for the returned DTO.
            var parentFolderInfo = await _dbContext.ScenarioFolders
                .Where(f => f.PublicId == request.ParentFolderPublicId.Value && f.ProjectId == projectId)
                .Select(f => new { f.Id, f.PublicId })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Parent folder not found.", "PARENT_FOLDER_NOT_FOUND");
            
            parentFolderId = parentFolderInfo.Id;
            parentFolderPublicId = parentFolderInfo.PublicId;
        }

        // The name is trimmed before both the duplicate check and creation, so " Smoke " and
        // "Smoke" count as the same name.
        var trimmedName = request.Name.Trim();

        // Check for duplicate name at same level
        if (await _dbContext.ScenarioFolders.AnyAsync(
            f => f.ProjectId == projectId &&
                 f.ParentFolderId == parentFolderId &&
                 f.Name == trimmedName,
            cancellationToken))
        {
            throw new ConflictException(
                $"A folder named '{trimmedName}' already exists in this location.",
                "SCENARIO_FOLDER_NAME_EXISTS");
        }

        // The int? cast makes MaxAsync return null instead of throwing when there are no siblings,
        // and ?? -1 then gives the first folder order 0. With siblings at 0, 1 and 4, the new
        // folder gets 5.
        var maxSortOrder = await _dbContext.ScenarioFolders
            .Where(f => f.ProjectId == projectId && f.ParentFolderId == parentFolderId)
            .MaxAsync(f => (int?)f.SortOrder, cancellationToken) ?? -1;

        var folder = ScenarioFolder.Create(projectId, trimmedName, request.Icon, parentFolderId, maxSortOrder + 1);
        folder.SetCreated(request.CreatorUserId);

        _dbContext.ScenarioFolders.Add(folder);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The entity holds only the parent's internal id, so the parent public id captured earlier
        // is returned instead.
        return new ScenarioFolderDto(
            folder.PublicId,
            folder.Name,
            folder.Icon,
            parentFolderPublicId,
            folder.SortOrder,
            0, // ScenarioCount - new folder has no scenarios
            folder.CreatedAt,
            folder.ModifiedAt);
    }
}
