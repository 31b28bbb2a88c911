/*
 * Adds a named tag to one mutable version of an API specification and returns it as a DTO. The
 * project is resolved through the projects context first, and the spec and version are then looked
 * up within that project. Missing records, immutable versions and duplicate names are rejected
 * before anything is written. The new tag is placed after the highest existing order and saved,
 * and its usage count is then computed from the endpoints' JSON tag lists.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateEndpointTag;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateEndpointTagCommandHandler : ICommandHandler<CreateEndpointTagCommand, EndpointTagDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public CreateEndpointTagCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<EndpointTagDto> Handle(CreateEndpointTagCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);
        if (spec == null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);
        if (version == null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }
        if (!version.IsMutable)
        {
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        // The duplicate check covers tags of this version and spec-wide tags with a null version,
        // and compares against the trimmed name.
        var existingTag = await _dbContext.EndpointTags
            .AnyAsync(t => (t.SpecVersionId == version.Id || t.SpecVersionId == null)
                           && t.ApiSpecificationId == spec.Id
                           && t.Name == request.Name.Trim(), cancellationToken);
        if (existingTag)
        {
            throw new ConflictException($"Tag '{request.Name}' already exists.", "TAG_EXISTS");
        }

        var tag = EndpointTag.Create(spec.Id, request.Name, request.Description, request.Icon, version.Id);

        // Ordering continues across both version-scoped and spec-wide tags. The (int?) cast lets
        // MaxAsync return null on an empty set, so -1 is used and the first tag gets order 0. If
        // the highest order is 4, the new tag gets 5.
        var maxOrder = await _dbContext.EndpointTags
            .Where(t => (t.SpecVersionId == version.Id || t.SpecVersionId == null) && t.ApiSpecificationId == spec.Id)
            .MaxAsync(t => (int?)t.Order, cancellationToken) ?? -1;
        tag.SetOrder(maxOrder + 1);

        tag.SetCreated(request.CreatorUserId);

        _dbContext.EndpointTags.Add(tag);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The count runs after the save and uses the name as stored on the entity.
        var usedByCount = await CountEndpointsWithTagAsync(spec.Id, version.Id, tag.Name, cancellationToken);

        return new EndpointTagDto(
            tag.PublicId,
            tag.Name,
            tag.Description,
            tag.Order,
            tag.Icon,
            usedByCount,
            tag.CreatedAt,
            tag.ModifiedAt,
            Convert.ToBase64String(tag.RowVersion)
        );
    }

    /// <summary>
    /// Loads every non-null Tags string for endpoints in this spec version, then counts in memory
    /// those whose JSON array holds the name, ignoring case. Tags are stored as a serialized
    /// string, so the query cannot filter on them directly.
    /// </summary>
    private async Task<int> CountEndpointsWithTagAsync(long specId, long versionId, string tagName, CancellationToken cancellationToken)
    {
        var tagStrings = await _dbContext.Endpoints
            .Where(e => e.ApiSpecificationId == specId && e.SpecVersionId == versionId && e.Tags != null)
            .Select(e => e.Tags)
            .ToListAsync(cancellationToken);

        return tagStrings.Count(tags =>
        {
            if (string.IsNullOrEmpty(tags)) return false;
            // A Tags value that fails to deserialize counts as not tagged instead of failing the
            // whole request.
            try
            {
                var arr = JsonSerializer.Deserialize<string[]>(tags);
                return arr?.Contains(tagName, StringComparer.OrdinalIgnoreCase) == true;
            }
            catch { return false; }
        });
    }
}
