/*
 * Looks up one endpoint tag within a specification, optionally narrowed to one version, and
 * returns it with a count of endpoints that carry its name. The project is resolved first, then
 * the specification inside that project, then the optional version inside that specification. Each
 * lookup narrows the next, and a miss at any step throws a NotFoundException with its own code.
 * The count reads each endpoint's Tags column as a JSON string array and matches the tag name
 * case-insensitively in memory.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpointTagById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetEndpointTagByIdQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetEndpointTagByIdQuery, EndpointTagDto>
{
    private readonly ApiDesignDbContext _dbContext = dbContext;
    private readonly ProjectsDbContext _projectsDbContext = projectsDbContext;

    public async Task<EndpointTagDto> Handle(GetEndpointTagByIdQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        long? versionId = null;
        if (request.VersionPublicId.HasValue)
        {
            var version = await _dbContext.SpecVersions
                .AsNoTracking()
                .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == spec.Id)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken);

            if (version == null)
            {
                throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
            }

            versionId = version.Id;
        }

        var query = _dbContext.EndpointTags
            .AsNoTracking()
            .Where(t => t.PublicId == request.TagPublicId && t.ApiSpecificationId == spec.Id);

        if (versionId.HasValue)
        {
            // With a version given, a tag tied to that version and a tag with no version both
            // match. Without a version, tags from any version of the specification are accepted.
            query = query.Where(t => t.SpecVersionId == versionId || t.SpecVersionId == null);
        }

        var tag = await query.FirstOrDefaultAsync(cancellationToken);

        if (tag == null)
        {
            throw new NotFoundException("Tag not found.", "TAG_NOT_FOUND");
        }

        // Endpoints are matched by the tag's name rather than its id, because their Tags column
        // holds names.
        var endpointCount = await CountEndpointsWithTagAsync(spec.Id, versionId, tag.Name, cancellationToken);

        return new EndpointTagDto(
            tag.PublicId, tag.Name, tag.Description, tag.Order, tag.Icon, endpointCount,
            tag.CreatedAt, tag.ModifiedAt, Convert.ToBase64String(tag.RowVersion)
        );
    }

    private async Task<int> CountEndpointsWithTagAsync(
        long specId, long? versionId, string tagName, CancellationToken cancellationToken)
    {
        var query = _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.ApiSpecificationId == specId && e.Tags != null);

        if (versionId.HasValue)
        {
            // Without a version, endpoints from every version of the specification are counted, so
            // an endpoint repeated across versions is counted once per version.
            query = query.Where(e => e.SpecVersionId == versionId);
        }

        // Every matching endpoint's Tags text is loaded, and the name matching happens client-side
        // below.
        var endpointTags = await query.Select(e => e.Tags).ToListAsync(cancellationToken);

        return endpointTags.Count(tags =>
        {
            if (string.IsNullOrEmpty(tags))
            {
                return false;
            }

            try
            {
                var tagArray = JsonSerializer.Deserialize<string[]>(tags);
                // For example, Tags ["Users","admin"] matches tagName "users". A JSON literal null
                // deserializes to a null array, which counts as no match.
                return tagArray?.Contains(tagName, StringComparer.OrdinalIgnoreCase) == true;
            }
            catch
            {
                // Malformed JSON counts as no match instead of failing the whole request.
                return false;
            }
        });
    }
}
