/*
 * Lists the tags of one API specification, optionally narrowed to one version, with how many
 * endpoints use each tag. The project is resolved first, then the spec and version are checked to
 * belong to it before any tags are read. Tags are loaded in their stored order, endpoint tag lists
 * are loaded as raw strings, and counting happens in memory. All reads use AsNoTracking, so
 * nothing is tracked for saving.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpointTags;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetEndpointTagsQueryHandler : IQueryHandler<GetEndpointTagsQuery, EndpointTagListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetEndpointTagsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<EndpointTagListDto> Handle(GetEndpointTagsQuery request, CancellationToken cancellationToken)
    {
        // The spec lookup below filters on this id, so a spec from another project is reported as
        // SPEC_NOT_FOUND.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);
        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        long? versionId = null;
        if (request.VersionPublicId.HasValue)
        {
            // The version must belong to the resolved spec; a version of another spec gives
            // VERSION_NOT_FOUND.
            var version = await _dbContext.SpecVersions.AsNoTracking()
                .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == spec.Id)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken);
            if (version == null)
                throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
            versionId = version.Id;
        }

        // Get endpoint tags for this spec/version
        var tagsQuery = _dbContext.EndpointTags.AsNoTracking()
            .Where(t => t.ApiSpecificationId == spec.Id);
        if (versionId.HasValue)
        {
            // With a version, tags tied to it and tags with no version are both returned; without
            // one, every tag of the spec is returned.
            tagsQuery = tagsQuery.Where(t => t.SpecVersionId == versionId.Value || t.SpecVersionId == null);
        }
        var tags = await tagsQuery.OrderBy(t => t.Order).ToListAsync(cancellationToken);

        // Get all endpoints that have tags assigned
        var endpointsQuery = _dbContext.Endpoints.AsNoTracking()
            .Where(e => e.ApiSpecificationId == spec.Id && e.Tags != null);
        if (versionId.HasValue)
        {
            // Only endpoints of exactly this version are counted, so endpoints without a version
            // are left out; with no version given, endpoints of all versions count.
            endpointsQuery = endpointsQuery.Where(e => e.SpecVersionId == versionId.Value);
        }
        var endpointTags = await endpointsQuery.Select(e => e.Tags).ToListAsync(cancellationToken);

        // Count endpoints per tag
        var mapped = tags.Select(tag =>
        {
            var count = CountEndpointsWithTag(endpointTags, tag.Name);
            return new EndpointTagDto(
                tag.PublicId,
                tag.Name,
                tag.Description,
                tag.Order,
                tag.Icon,
                count,
                tag.CreatedAt,
                tag.ModifiedAt,
                Convert.ToBase64String(tag.RowVersion));
        }).ToList();

        // The total is the number of tags returned, as no paging is applied.
        return new EndpointTagListDto(mapped, mapped.Count);
    }

    private static int CountEndpointsWithTag(List<string> endpointTags, string tagName)
    {
        // An endpoint counts once if its JSON array names the tag, ignoring case:
        // ["Users","admin"] counts for tag "users". Empty, null or unparseable strings count as
        // zero instead of failing the query.
        return endpointTags.Count(tags =>
        {
            if (string.IsNullOrEmpty(tags))
                return false;
            try
            {
                var tagsArray = JsonSerializer.Deserialize<string[]>(tags);
                return tagsArray?.Contains(tagName, StringComparer.OrdinalIgnoreCase) == true;
            }
            catch
            {
                return false;
            }
        });
    }
}
