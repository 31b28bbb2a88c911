/*
 * Creates endpoint tags for one mutable specification version from the first segment of its
 * endpoint paths, then returns every tag that applies to that version together with usage counts.
 * Handle resolves the project, specification and version in turn, failing when any is missing or
 * the version is immutable. It derives title-cased names from distinct path segments, skips names
 * already used by version-specific or specification-wide tags, and orders new tags after the
 * current highest order. After saving, it reloads the tags in order and counts the endpoints whose
 * JSON tag list names each one.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.GenerateTagsFromPaths;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GenerateTagsFromPathsCommandHandler : ICommandHandler<GenerateTagsFromPathsCommand, EndpointTagListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GenerateTagsFromPathsCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<EndpointTagListDto> Handle(GenerateTagsFromPathsCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // The check comes before any endpoint or tag query, so immutable versions are rejected
        // without further reads or writes.
        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        // Get all endpoint paths and extract first segment from each
        var allPaths = await _dbContext.Endpoints
            .Where(e => e.ApiSpecificationId == spec.Id && e.SpecVersionId == version.Id)
            .Select(e => e.Path)
            .ToListAsync(cancellationToken);

        // Segments are de-duplicated case-insensitively before title-casing, so "/orders/1" and
        // "/Orders" both yield the single name "Orders".
        var generatedTagNames = allPaths
            .Select(ExtractFirstSegment)
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(s => ToTitleCase(s!))
            .ToList();

        // Filter out tags that already exist for this version or for all versions
        var existingTags = await _dbContext.EndpointTags
            .Where(t => t.ApiSpecificationId == spec.Id && (t.SpecVersionId == null || t.SpecVersionId == version.Id))
            .Select(t => t.Name)
            .ToListAsync(cancellationToken);

        // When the specification has no applicable tags, this falls back to -1, so the first new
        // tag gets order 0; existing orders 0..4 give new tags 5, 6 and so on.
        var maxOrder = await _dbContext.EndpointTags
            .Where(t => t.ApiSpecificationId == spec.Id && (t.SpecVersionId == null || t.SpecVersionId == version.Id))
            .MaxAsync(t => (int?)t.Order, cancellationToken) ?? -1;

        var createdTags = new List<EndpointTag>();

        foreach (var tagName in generatedTagNames)
        {
            // The comparison ignores case, so an existing "users" tag stops "Users" from being
            // created.
            if (!existingTags.Contains(tagName, StringComparer.OrdinalIgnoreCase))
            {
                maxOrder++;
                // The version id is passed, so generated tags apply only to this version rather
                // than to the whole specification.
                var tag = EndpointTag.Create(spec.Id, tagName, null, null, version.Id);
                tag.SetOrder(maxOrder);
                tag.SetCreated(request.CreatorUserId);
                createdTags.Add(tag);
                _dbContext.EndpointTags.Add(tag);
            }
        }

        // Saving before the reload below lets the new tags appear in the returned list with their
        // stored values, such as RowVersion.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Get all tags with usage counts
        var allTags = await _dbContext.EndpointTags
            .Where(t => t.ApiSpecificationId == spec.Id && (t.SpecVersionId == null || t.SpecVersionId == version.Id))
            .OrderBy(t => t.Order)
            .ToListAsync(cancellationToken);

        // Tags on an endpoint are held as a JSON string array, so only endpoints with a non-null
        // value are loaded for counting.
        var endpointTags = await _dbContext.Endpoints
            .Where(e => e.ApiSpecificationId == spec.Id && e.SpecVersionId == version.Id && e.Tags != null)
            .Select(e => e.Tags)
            .ToListAsync(cancellationToken);

        var dtos = allTags.Select(tag =>
        {
            var count = CountEndpointsWithTag(endpointTags, tag.Name);
            return new EndpointTagDto(
                tag.PublicId, tag.Name, tag.Description, tag.Order, tag.Icon, count,
                tag.CreatedAt, tag.ModifiedAt, Convert.ToBase64String(tag.RowVersion));
        }).ToList();

        return new EndpointTagListDto(dtos, dtos.Count);
    }

    /// <summary>
    /// Returns the first path segment after any leading slashes, or null for blank paths and
    /// parameter segments: "//orders/5" gives "orders", while "/{id}/items" and "/:id" give null.
    /// </summary>
    private static string? ExtractFirstSegment(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        var trimmed = path.TrimStart('/');
        if (string.IsNullOrEmpty(trimmed))
            return null;

        var firstSlash = trimmed.IndexOf('/');
        var segment = firstSlash >= 0 ? trimmed[..firstSlash] : trimmed;

        if (segment.StartsWith('{') || segment.StartsWith(':'))
            return null;

        return segment;
    }

    /// <summary>
    /// Turns dashes and underscores into word breaks, title-cases in the invariant culture, then
    /// removes spaces: "ORDER-items" becomes "order items", then "Order Items", then "OrderItems".
    /// </summary>
    private static string ToTitleCase(string input)
    {
        if (string.IsNullOrEmpty(input))
            return input;

        var normalized = input.Replace('-', ' ').Replace('_', ' ');
        var titled = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(normalized.ToLowerInvariant());
        return titled.Replace(" ", "");
    }

    /// <summary>
    /// Counts the entries whose JSON array contains the tag name, ignoring case; empty entries and
    /// entries that do not parse as a string array count as no match instead of throwing.
    /// </summary>
    private static int CountEndpointsWithTag(List<string> endpointTags, string tagName)
    {
        return endpointTags.Count(tags =>
        {
            if (string.IsNullOrEmpty(tags))
                return false;
            try
            {
                var parsed = JsonSerializer.Deserialize<string[]>(tags);
                return parsed?.Contains(tagName, StringComparer.OrdinalIgnoreCase) == true;
            }
            catch { return false; }
        });
    }
}
