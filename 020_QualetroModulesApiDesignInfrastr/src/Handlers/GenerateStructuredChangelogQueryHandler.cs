/*
 * Builds a structured changelog for one version of an API specification within a project. It
 * resolves the project, then the specification and the target version. It then looks for the
 * newest earlier non-deleted version by creation time. When there is no earlier version, every
 * endpoint and schema of the target version goes to the generator's initial path. Otherwise a
 * version comparison query is sent through the mediator, and its diff is passed to the generator.
 * Both paths return the same result shape, with IsInitialVersion telling them apart.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.CompareVersions;
using Qualetro.Modules.ApiDesign.Application.Queries.GenerateStructuredChangelog;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Schemas;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GenerateStructuredChangelogQueryHandler
    : IQueryHandler<GenerateStructuredChangelogQuery, StructuredChangelogResultDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IMediator _mediator;
    private readonly StructuredChangelogGenerator _generator;

    public GenerateStructuredChangelogQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IMediator mediator,
        StructuredChangelogGenerator generator)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _mediator = mediator;
        _generator = generator;
    }

    public async Task<StructuredChangelogResultDto> Handle(
        GenerateStructuredChangelogQuery request,
        CancellationToken cancellationToken)
    {
        // The resolved project id scopes the specification lookup, so a specification that belongs
        // to another project is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Deleted versions are treated as missing, and the version must belong to the
        // specification resolved above.
        var targetVersion = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.PublicId == request.VersionId
                        && v.ApiSpecificationId == spec.Id
                        && !v.IsDeleted)
            .Select(v => new { v.Id, v.PublicId, v.VersionNumber, v.CreatedAt })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // Find the immediately preceding version (by creation time).
        var prevVersion = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id
                        && v.CreatedAt < targetVersion.CreatedAt
                        && !v.IsDeleted)
            .OrderByDescending(v => v.CreatedAt)
            .Select(v => new { v.PublicId, v.VersionNumber })
            .FirstOrDefaultAsync(cancellationToken);

        // The strict "<" on CreatedAt means a version created at the same instant is not counted
        // as earlier. So the earliest version, which has no predecessor, takes this initial path.
        if (prevVersion is null)
        {
            var entries = await GenerateInitialChangelogAsync(spec.Id, targetVersion.Id, cancellationToken);
            // An initial version has nothing to break or deprecate, so every generated entry is
            // counted as non-breaking and no comparison version is reported.
            return new StructuredChangelogResultDto(
                Entries: entries,
                BreakingCount: 0,
                NonBreakingCount: entries.Count,
                DeprecatedCount: 0,
                ComparedWithVersionId: null,
                ComparedWithVersionNumber: null,
                IsInitialVersion: true);
        }

        // The previous version is passed as the base and the target as the newer side, so the diff
        // describes what changed going from previous to target.
        var diff = await _mediator.Send(
            new CompareVersionsQuery(
                request.OrganizationId,
                request.ProjectPublicId,
                request.SpecPublicId,
                prevVersion.PublicId,
                targetVersion.PublicId,
                request.UserId),
            cancellationToken);

        var result = _generator.Generate(diff);

        return new StructuredChangelogResultDto(
            Entries: result.Entries,
            BreakingCount: result.BreakingCount,
            NonBreakingCount: result.NonBreakingCount,
            DeprecatedCount: result.DeprecatedCount,
            ComparedWithVersionId: prevVersion.PublicId,
            ComparedWithVersionNumber: prevVersion.VersionNumber,
            IsInitialVersion: false);
    }

    /// <summary>
    /// Reads only the endpoints and schemas stored for this exact version. Endpoints are ordered by
    /// SortOrder, then Path, then Method, and schemas by Name, so the generator receives lists in a
    /// stable order. Rows are fetched first, and the mapping to DTOs runs in memory on the fetched
    /// list.
    /// </summary>
    private async Task<List<ChangelogEntryDto>> GenerateInitialChangelogAsync(
        long specId,
        long specVersionId,
        CancellationToken cancellationToken)
    {
        var endpoints = (await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.ApiSpecificationId == specId && e.SpecVersionId == specVersionId)
            .OrderBy(e => e.SortOrder)
            .ThenBy(e => e.Path)
            .ThenBy(e => e.Method)
            .Select(EndpointDtoMapper.RowProjection)
            .ToListAsync(cancellationToken))
            .Select(e => EndpointDtoMapper.ToDto(e, null))
            .ToList();

        var schemas = (await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.ApiSpecificationId == specId && s.SpecVersionId == specVersionId)
            .OrderBy(s => s.Name)
            .Select(s => new
            {
                s.PublicId,
                s.Name,
                s.Description,
                s.JsonSchema,
                s.CreatedAt,
                s.ModifiedAt,
                s.RowVersion
            })
            .ToListAsync(cancellationToken))
            .Select(s => new SchemaDto(
                s.PublicId,
                s.Name,
                s.Description,
                ExtractSchemaType(s.JsonSchema),
                CountProperties(s.JsonSchema),
                s.CreatedAt,
                s.ModifiedAt,
                Convert.ToBase64String(s.RowVersion)))
            .ToList();

        return _generator.GenerateInitial(endpoints, schemas);
    }

    /// <summary>
    /// Falls back to "object" when the JSON fails to parse, has no "type" key, or the reader yields
    /// null. The catch swallows every exception, so a malformed schema never fails the changelog.
    /// </summary>
    private static string ExtractSchemaType(string jsonSchema)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonSchema);
            if (doc.RootElement.TryGetProperty("type", out var t))
                return JsonSchemaTypeReader.ReadBaseType(t) ?? "object";
        }
        catch
        {
            // best-effort classification
        }
        return "object";
    }

    /// <summary>
    /// Counts only the top-level keys of "properties", and only when it is a JSON object. For
    /// example, {"properties":{"a":{},"b":{"properties":{"c":{}}}}} gives 2, because nested
    /// properties are not counted. A missing key, a non-object value or invalid JSON gives 0.
    /// </summary>
    private static int CountProperties(string jsonSchema)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonSchema);
            if (doc.RootElement.TryGetProperty("properties", out var props)
                && props.ValueKind == JsonValueKind.Object)
            {
                return props.EnumerateObject().Count();
            }
        }
        catch
        {
            // best-effort classification
        }
        return 0;
    }
}
