/*
 * Looks up one folder of an API specification and returns it as a FolderDto. Ownership is checked
 * in steps: the project by its public id and organization, then the specification within that
 * project, then the folder within that specification. A missing specification or folder throws
 * NotFoundException with its own code. All queries are read-only; the folder and parent lookups
 * skip the "Branch" query filter.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetFolderById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetFolderByIdQueryHandler : IQueryHandler<GetFolderByIdQuery, FolderDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetFolderByIdQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<FolderDto> Handle(GetFolderByIdQuery request, CancellationToken cancellationToken)
    {
        // Every query below is scoped to this internal project id.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the internal Id is projected, because it is needed solely to filter folders.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Both counts are correlated subqueries in the same projection, so the database computes
        // them in this one query; soft-deleted endpoints and child folders are excluded
        // explicitly.
        var folder = await _dbContext.Folders
            .IgnoreQueryFilters(["Branch"])
            .AsNoTracking()
            .Where(f => f.PublicId == request.FolderPublicId && f.ApiSpecificationId == spec.Id)
            .Select(f => new
            {
                f.PublicId,
                f.Name,
                f.Icon,
                f.ParentFolderId,
                f.SortOrder,
                EndpointCount = _dbContext.Endpoints.Count(e => e.FolderId == f.Id && !e.IsDeleted),
                ChildFolderCount = _dbContext.Folders.Count(c => c.ParentFolderId == f.Id && !c.IsDeleted),
                f.CreatedAt,
                f.ModifiedAt,
                f.RowVersion
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (folder == null)
            throw new NotFoundException("Folder not found.", "FOLDER_NOT_FOUND");

        // Stays null for a root folder; otherwise the parent's internal id is swapped for its
        // public id with a second query.
        Guid? parentFolderPublicId = null;
        if (folder.ParentFolderId.HasValue)
            {
            parentFolderPublicId = await _dbContext.Folders
                .IgnoreQueryFilters(["Branch"])
                .AsNoTracking()
                .Where(f => f.Id == folder.ParentFolderId.Value)
                .Select(f => f.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
            }

        // RowVersion bytes are returned as a Base64 string.
        return new FolderDto(
        folder.PublicId,
        folder.Name,
        folder.Icon,
        parentFolderPublicId,
        folder.SortOrder,
        folder.EndpointCount,
        folder.ChildFolderCount,
        folder.CreatedAt,
        folder.ModifiedAt,
        Convert.ToBase64String(folder.RowVersion));
    }
}
