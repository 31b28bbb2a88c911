/*
 * Lists the folders of one API specification with their endpoint and child-folder counts. Handle
 * resolves the project, then the specification inside it, then an optional version and a branch.
 * It then builds matching folder and endpoint queries filtered by that branch and version, loads
 * the folders and per-folder endpoint counts in two queries, and maps each folder in memory to a
 * DTO carrying its parent's public id.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Queries.GetFolders;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetFoldersQueryHandler : IQueryHandler<GetFoldersQuery, FolderListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetFoldersQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<FolderListDto> Handle(GetFoldersQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Matching on projectId as well as the public id means a specification from another
        // project is reported as not found.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Resolve version if given
        long? versionId = null;
        // Stays null when no version is requested, which later skips the version filter on
        // endpoints entirely.
        List<long>? validEndpointVersionIds = null;
        if (request.VersionPublicId.HasValue)
        {
            var version = await _dbContext.SpecVersions
                .AsNoTracking()
                .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == spec.Id)
                .Select(v => new { v.Id, v.CreatedAt })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
            // The internal id is used both for branch resolution and for the exact-version folder
            // filter.
            versionId = version.Id;

            // Collect all version IDs that are at or before this version by creation time,
            // so endpoints from earlier copy-forward versions are visible after later versions are created.
            validEndpointVersionIds = await _dbContext.SpecVersions
                .AsNoTracking()
                .Where(v => v.ApiSpecificationId == spec.Id && v.CreatedAt <= version.CreatedAt)
                .Select(v => v.Id)
                .ToListAsync(cancellationToken);
        }

        var branchId = await SpecBranchResolver.ResolveBranchIdAsync(
            _dbContext, request.BranchPublicId, versionId, spec.Id, cancellationToken);

        // Fetch endpoint counts per folder (single query to avoid N+1)
        // When branch given, filter endpoints by BranchId; otherwise use default (main) branch behaviour
        var endpointQuery = _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.ApiSpecificationId == spec.Id && !e.IsDeleted);

        if (branchId.HasValue)
        {
            // Removes only the query filter registered under the name Branch, so the explicit
            // branchId condition takes its place while other filters still apply.
            endpointQuery = endpointQuery.IgnoreQueryFilters(["Branch"])
                .Where(e => e.BranchId == branchId.Value);
        }

        // When a version is selected, count unversioned endpoints and those whose SpecVersionId is at or before that version
        if (validEndpointVersionIds != null)
        {
            // Example: versions A, B and C created in that order, with B requested, give the id
            // list [A, B]. Endpoints of A, B or no version are counted, and those of C are not.
            endpointQuery = endpointQuery.Where(e =>
                e.SpecVersionId == null || validEndpointVersionIds.Contains(e.SpecVersionId.Value));
        }

        // Fetch folders, filtered by branch and version
        var folderQuery = _dbContext.Folders
            .AsNoTracking()
            .Where(f => f.ApiSpecificationId == spec.Id);
        if (branchId.HasValue)
        {
            folderQuery = folderQuery.IgnoreQueryFilters(["Branch"])
                .Where(f => f.BranchId == branchId.Value);
        }
        // When a version is selected, show folders from this version or without a version
        if (versionId.HasValue)
        {
            // Unlike endpoints, folders from earlier versions are excluded; only the exact version
            // or unversioned folders match.
            folderQuery = folderQuery.Where(f => f.SpecVersionId == versionId.Value || f.SpecVersionId == null);
        }

        var allFolders = await folderQuery.Select(f => new
        {
            f.Id,
            f.PublicId,
            f.Name,
            f.Icon,
            f.ParentFolderId,
            f.SortOrder,
            f.CreatedAt,
            f.ModifiedAt,
            f.RowVersion
        }).ToListAsync(cancellationToken);

        // Maps internal ids to public ids so parent references can be exposed without leaking
        // database keys.
        var folderIdToPublicId = allFolders.ToDictionary(f => f.Id, f => f.PublicId);

        // Endpoints without a folder are dropped here. Folders with no grouped endpoints get zero
        // when mapped below.
        var endpointCountByFolder = await endpointQuery
            .Where(e => e.FolderId != null)
            .GroupBy(e => e.FolderId!.Value)
            .Select(g => new { FolderId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.FolderId, g => g.Count, cancellationToken);

        // With the default comparer a null ParentFolderId sorts first, so root folders come before
        // nested ones, each group ordered by SortOrder.
        var folders = allFolders
            .OrderBy(f => f.ParentFolderId).ThenBy(f => f.SortOrder)
            .Select(f =>
            {
                // A parent that was filtered out by branch or version has no entry, so its child
                // is returned with a null parent, like a root folder.
                Guid? parentFolderPublicId = f.ParentFolderId.HasValue && folderIdToPublicId.TryGetValue(f.ParentFolderId.Value, out var pId) ? pId : (Guid?)null;

                // The child count is taken over the filtered folder list by scanning it once per
                // folder.
                return new FolderDto(
                    f.PublicId,
                    f.Name,
                    f.Icon,
                    parentFolderPublicId,
                    f.SortOrder,
                    endpointCountByFolder.TryGetValue(f.Id, out var count) ? count : 0,
                    allFolders.Count(c => c.ParentFolderId == f.Id),
                    f.CreatedAt,
                    f.ModifiedAt,
                    Convert.ToBase64String(f.RowVersion));
            })
            .ToList();

        // The total is the count of the returned list, since no paging is applied.
        return new FolderListDto(folders, folders.Count);
    }
}
