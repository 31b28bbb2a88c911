/*
 * Creates a test suite folder in a project and returns it as a DTO. The project's internal id is
 * resolved from its public id and organization, then the optional parent folder is looked up
 * inside that same project. The parent's internal id scopes both the duplicate-name check and the
 * sort-order calculation, so the parent lookup has to run first. The new folder is placed after
 * its existing siblings and saved before the DTO is built, so the DTO can carry the values the
 * saved entity holds.
 */
using MediatR;
using Qualetro.Modules.Testing.Application.Commands.CreateTestSuiteFolder;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class CreateTestSuiteFolderCommandHandler : ICommandHandler<CreateTestSuiteFolderCommand, TestSuiteFolderDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    public CreateTestSuiteFolderCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<TestSuiteFolderDto> Handle(CreateTestSuiteFolderCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        long? parentFolderId = null;
        Guid? parentFolderPublicId = null;
        if (request.ParentFolderPublicId is not null)
        {
            // Filtering by projectId as well as public id means a parent folder that belongs to
            // another project is reported as not found.
            var parent = await _dbContext.TestSuiteFolders
                .Where(f => f.PublicId == request.ParentFolderPublicId.Value && f.ProjectId == projectId)
                .Select(f => new { f.Id, f.PublicId })
                .FirstOrDefaultAsync(cancellationToken);

            if (parent is null)
                throw new NotFoundException("Parent folder not found.", "PARENT_FOLDER_NOT_FOUND");

            parentFolderId = parent.Id;
            parentFolderPublicId = parent.PublicId;
        }

        var trimmedName = request.Name.Trim();

        // The check uses the trimmed name, so "Smoke " collides with an existing "Smoke". When
        // parentFolderId is null, the comparison matches root-level folders only.
        var exists = await _dbContext.TestSuiteFolders.AnyAsync(f =>
            f.ProjectId == projectId &&
            f.ParentFolderId == parentFolderId &&
            f.Name == trimmedName,
            cancellationToken);

        if (exists)
            throw new ConflictException(
                $"A folder named '{trimmedName}' already exists in this location.",
                "TEST_SUITE_FOLDER_NAME_EXISTS");

        // The cast to int? makes MaxAsync return null instead of throwing when there are no
        // siblings. With no siblings, (null ?? -1) + 1 gives 0; with a sibling maximum of 4, the
        // new folder gets 5.
        var maxSort = await _dbContext.TestSuiteFolders
            .Where(f => f.ProjectId == projectId && f.ParentFolderId == parentFolderId)
            .MaxAsync(f => (int?)f.SortOrder, cancellationToken);

        var entity = TestSuiteFolder.Create(
            projectId,
            trimmedName,
            request.Icon,
            parentFolderId,
            (maxSort ?? -1) + 1);

        entity.SetCreated(request.CreatorUserId);
        _dbContext.TestSuiteFolders.Add(entity);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The parent public id comes from the earlier lookup, because the entity holds only the
        // internal parent id.
        return new TestSuiteFolderDto(
            entity.PublicId,
            entity.Name,
            entity.Icon,
            parentFolderPublicId,
            entity.SortOrder,
            0,
            entity.CreatedAt,
            entity.ModifiedAt);
    }
}
