/*
 * Builds a Markdown changelog for one version of an API specification within a project that
 * belongs to the request's organization. Handle resolves the project, the spec and the target
 * version in turn, then looks for the newest non-deleted version created strictly before the
 * target. If there is one, it sends a CompareVersionsQuery through the mediator and renders the
 * diff as Markdown. Otherwise it loads the version's endpoints and schemas and renders an
 * initial-version changelog, using the two JSON helpers to summarize each stored schema string.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Queries.CompareVersions;
using Qualetro.Modules.ApiDesign.Application.Queries.GenerateChangelog;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Schemas;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GenerateChangelogQueryHandler
    : IQueryHandler<GenerateChangelogQuery, GenerateChangelogResultDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IMediator _mediator;

    public GenerateChangelogQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IMediator mediator)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _mediator = mediator;
    }

    public async Task<GenerateChangelogResultDto> Handle(
        GenerateChangelogQuery request,
        CancellationToken cancellationToken)
    {
        // Resolves the internal project id from the public id and organization; the spec query
        // filters on it, so a spec from another project ends in SPEC_NOT_FOUND.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Deleted versions are excluded, and descending CreatedAt picks the newest row if several
        // share the public id.
        var targetVersion = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.PublicId == request.VersionId && v.ApiSpecificationId == spec.Id && !v.IsDeleted)
            .OrderByDescending(v => v.CreatedAt)
            .Select(v => new { v.Id, v.PublicId, v.VersionNumber, v.CreatedAt })
            .FirstOrDefaultAsync(cancellationToken);

        if (targetVersion == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // The comparison is strictly less-than, so a version with the same CreatedAt as the target
        // is never chosen. With non-deleted versions at 10:00 and 11:00 and a target at 12:00, the
        // 11:00 version is used. Deleted versions in between are skipped, so the diff spans across
        // them.
        var previousVersion = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id
                     && v.CreatedAt < targetVersion.CreatedAt
                     && !v.IsDeleted)
            .OrderByDescending(v => v.CreatedAt)
            .Select(v => new { v.PublicId, v.VersionNumber })
            .FirstOrDefaultAsync(cancellationToken);

        // With no earlier version the target counts as initial, and both comparison fields of the
        // result stay null.
        if (previousVersion == null)
        {
            var initialChangelog = await GenerateInitialChangelogAsync(
                spec.Id, targetVersion.Id, targetVersion.VersionNumber, cancellationToken);

            return new GenerateChangelogResultDto(
                Changelog: initialChangelog,
                ComparedWithVersionId: null,
                ComparedWithVersionNumber: null,
                IsInitialVersion: true);
        }

        // The previous version is the source and the target is the target, so the diff reads as
        // changes from older to newer. The caller's organization, project and user are passed
        // through unchanged.
        var diff = await _mediator.Send(new CompareVersionsQuery(
            OrganizationId: request.OrganizationId,
            ProjectPublicId: request.ProjectPublicId,
            SpecPublicId: request.SpecPublicId,
            SourceVersionId: previousVersion.PublicId,
            TargetVersionId: targetVersion.PublicId,
            UserId: request.UserId), cancellationToken);

        var changelog = ChangelogGenerator.GenerateMarkdown(
            diff, previousVersion.VersionNumber, targetVersion.VersionNumber);

        return new GenerateChangelogResultDto(
            Changelog: changelog,
            ComparedWithVersionId: previousVersion.PublicId,
            ComparedWithVersionNumber: previousVersion.VersionNumber,
            IsInitialVersion: false);
    }

    private async Task<string> GenerateInitialChangelogAsync(
        long specId,
        long specVersionId,
        string versionNumber,
        CancellationToken cancellationToken)
    {
        // Rows are projected in the database, then mapped to DTOs in memory with a null second
        // argument. The order is sort order, then path, then method.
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

        // The schema rows are materialized first because the type, property-count and base64
        // conversions run as ordinary C# on each row.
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
                s.RowVersion,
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

        return ChangelogGenerator.GenerateInitialVersionMarkdown(endpoints, schemas, versionNumber);
    }

    /// <summary>
    /// Returns "object" when the JSON fails to parse, when the root is not an object
    /// (TryGetProperty throws and the catch absorbs it), when there is no "type" key, or when the
    /// reader returns null.
    /// </summary>
    private static string ExtractSchemaType(string jsonSchema)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonSchema);
            if (doc.RootElement.TryGetProperty("type", out var typeEl))
            {
                return JsonSchemaTypeReader.ReadBaseType(typeEl) ?? "object";
            }
        }
        catch
        {
        }

        return "object";
    }

    /// <summary>
    /// Counts only top-level properties, so {"properties":{"a":{},"b":{"properties":{"c":{}}}}}
    /// gives 2. Invalid JSON, a non-object root, or a "properties" value that is not an object
    /// gives 0.
    /// </summary>
    private static int CountProperties(string jsonSchema)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonSchema);
            if (doc.RootElement.TryGetProperty("properties", out var properties)
                && properties.ValueKind == JsonValueKind.Object)
            {
                return properties.EnumerateObject().Count();
            }
        }
        catch
        {
        }

        return 0;
    }
}
