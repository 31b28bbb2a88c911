/*
 * Copies each non-deleted folder, endpoint (with its parameters, responses, request body and
 * security schemes) and schema of one spec version into a branch, then records which source IDs
 * were copied. The work is saved in three rounds because later copies refer to database IDs of
 * earlier ones: folders first, then endpoints placed into the copied folders, then children,
 * schemas and the snapshot together. Dictionaries from source ID to copy carry those links between
 * rounds.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public class BranchEntityCloningService : IBranchEntityCloningService
{
    private readonly ApiDesignDbContext _dbContext;

    public BranchEntityCloningService(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<SpecBranchSnapshot> CloneEntitiesToBranchAsync(
        long specVersionId, long branchId, CancellationToken ct)
    {
        // AsSplitQuery loads each included collection with its own query instead of one join that
        // would repeat endpoint rows for every combination of children.
        var endpoints = await _dbContext.Endpoints
            .Where(e => e.SpecVersionId == specVersionId && !e.IsDeleted)
            .Include(e => e.Parameters)
            .Include(e => e.Responses)
            .Include(e => e.RequestBody)
            .Include(e => e.SecuritySchemes)
            .AsSplitQuery()
            .ToListAsync(ct);

        var schemas = await _dbContext.Schemas
            .Where(s => s.SpecVersionId == specVersionId && !s.IsDeleted)
            .ToListAsync(ct);

        var folders = await _dbContext.Folders
            .Where(f => f.SpecVersionId == specVersionId && !f.IsDeleted)
            .ToListAsync(ct);

        // Clone folders first, building an ID map for parent resolution
        var folderIdMap = new Dictionary<long, Folder>();
        foreach (var folder in folders)
        {
            var cloned = folder.CloneForBranch(branchId);
            _dbContext.Folders.Add(cloned);
            folderIdMap[folder.Id] = cloned;
        }
        // Saving here gives the folder copies their database Ids, which the parent-linking loop
        // below passes to MoveTo.
        await _dbContext.SaveChangesAsync(ct);

        // Now set parent folder references
        foreach (var folder in folders)
        {
            // A parent that is not in the map, because it is deleted or outside this version,
            // leaves the copy's parent as CloneForBranch set it. These moves are only persisted by
            // the final save.
            if (folder.ParentFolderId.HasValue
                && folderIdMap.TryGetValue(folder.ParentFolderId.Value, out var parentClone))
            {
                folderIdMap[folder.Id].MoveTo(parentClone.Id);
            }
        }

        // Clone endpoints with children
        var endpointIdMap = new Dictionary<long, Endpoint>();
        foreach (var endpoint in endpoints)
        {
            var cloned = endpoint.CloneForBranch(branchId);
            // The same rule applies to endpoints: a folder that was not copied leaves the folder
            // value from CloneForBranch unchanged.
            if (endpoint.FolderId.HasValue
                && folderIdMap.TryGetValue(endpoint.FolderId.Value, out var folderClone))
            {
                cloned.MoveToFolder(folderClone.Id);
            }
            _dbContext.Endpoints.Add(cloned);
            endpointIdMap[endpoint.Id] = cloned;
        }
        // Endpoint copies need their Ids before children can be attached through
        // clonedEndpoint.Id.
        await _dbContext.SaveChangesAsync(ct);

        // Clone children for each endpoint
        foreach (var endpoint in endpoints)
        {
            var clonedEndpoint = endpointIdMap[endpoint.Id];
            // The Includes also load deleted children, so they are filtered out in memory here.
            foreach (var param in endpoint.Parameters.Where(p => !p.IsDeleted))
            {
                var clonedParam = param.CloneForBranch(clonedEndpoint.Id, branchId);
                _dbContext.EndpointParameters.Add(clonedParam);
            }
            foreach (var response in endpoint.Responses.Where(r => !r.IsDeleted))
            {
                var clonedResponse = response.CloneForBranch(clonedEndpoint.Id, branchId);
                _dbContext.EndpointResponses.Add(clonedResponse);
            }
            if (endpoint.RequestBody is { IsDeleted: false })
            {
                var clonedBody = endpoint.RequestBody.CloneForBranch(clonedEndpoint.Id, branchId);
                _dbContext.EndpointRequestBodies.Add(clonedBody);
            }
            foreach (var scheme in endpoint.SecuritySchemes.Where(s => !s.IsDeleted))
            {
                var clonedScheme = scheme.CloneForBranch(clonedEndpoint.Id, branchId);
                _dbContext.EndpointSecuritySchemes.Add(clonedScheme);
            }
        }

        // Clone schemas
        foreach (var schema in schemas)
        {
            var clonedSchema = schema.CloneForBranch(branchId);
            _dbContext.Schemas.Add(clonedSchema);
        }

        // The snapshot stores source IDs, not copy IDs, as JSON arrays; for example, endpoints 4
        // and 7 become "[4,7]", and an empty version gives "[]".
        var snapshot = SpecBranchSnapshot.Create(
            branchId,
            JsonSerializer.Serialize(endpoints.Select(e => e.Id)),
            JsonSerializer.Serialize(schemas.Select(s => s.Id)),
            JsonSerializer.Serialize(folders.Select(f => f.Id)));
        _dbContext.SpecBranchSnapshots.Add(snapshot);

        // This save commits the folder moves, the endpoint children, the schemas and the snapshot
        // together.
        await _dbContext.SaveChangesAsync(ct);
        return snapshot;
    }
}
