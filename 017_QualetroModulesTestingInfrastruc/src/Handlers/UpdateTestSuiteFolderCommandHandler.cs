/*
 * Renames a test suite folder or changes its icon, then returns the folder with its suite count
 * and its parent's public id. The project is resolved from organization and project public id, and
 * the folder is looked up only within it. A name change must not collide with a sibling under the
 * same parent. After saving, two read queries fill in the count and the parent Guid.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.UpdateTestSuiteFolder;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class UpdateTestSuiteFolderCommandHandler : ICommandHandler<UpdateTestSuiteFolderCommand, TestSuiteFolderDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public UpdateTestSuiteFolderCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<TestSuiteFolderDto> Handle(UpdateTestSuiteFolderCommand request, CancellationToken cancellationToken)
    {
        var projectId = await ProjectResolutionExtensions.RequireProjectIdAsync(
            _projectsDbContext, request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var folder = await _dbContext.TestSuiteFolders
            .FirstOrDefaultAsync(f => f.PublicId == request.FolderPublicId && f.ProjectId == projectId, cancellationToken);

        if (folder == null)
        {
            throw new NotFoundException("Folder not found.", "TEST_SUITE_FOLDER_NOT_FOUND");
        }

        // A null name skips the check, and the trimmed comparison is ordinal. So "Reports "
        // against "Reports" skips it, while a case-only change such as "reports" runs it.
        if (request.Name != null && !string.Equals(request.Name.Trim(), folder.Name, StringComparison.Ordinal))
        {
            var trimmedName = request.Name.Trim();
            // Siblings are folders in the same project with the same parent. With EF Core's
            // default null semantics, two root folders (null parent) compare equal. The folder
            // itself is excluded so it cannot conflict with its own row.
            var nameExists = await _dbContext.TestSuiteFolders
                .AnyAsync(f => f.ProjectId == projectId
                    && f.ParentFolderId == folder.ParentFolderId
                    && f.Id != folder.Id
                    && f.Name == trimmedName,
                    cancellationToken);
            if (nameExists)
            {
                throw new ConflictException(
                    $"A folder named '{trimmedName}' already exists in this location.",
                    "TEST_SUITE_FOLDER_NAME_EXISTS");
            }
        }

        folder.Update(request.Name, request.Icon);
        folder.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Counted after the save: only non-deleted suites directly in this folder, not those in
        // subfolders.
        var suiteCount = await _dbContext.TestSuites
            .CountAsync(s => s.TestSuiteFolderId == folder.Id && !s.IsDeleted, cancellationToken);

        // Stays null for a root folder; otherwise the parent's internal id is translated to its
        // public Guid.
        Guid? parentPublicId = null;
        if (folder.ParentFolderId.HasValue)
        {
            parentPublicId = await _dbContext.TestSuiteFolders
                .Where(f => f.Id == folder.ParentFolderId.Value)
                .Select(f => (Guid?)f.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        return new TestSuiteFolderDto(
            folder.PublicId,
            folder.Name,
            folder.Icon,
            parentPublicId,
            folder.SortOrder,
            suiteCount,
            folder.CreatedAt,
            folder.ModifiedAt);
    }
}
