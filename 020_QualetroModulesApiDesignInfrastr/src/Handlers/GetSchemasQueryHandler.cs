/*
 * Lists the schemas of one API specification. It resolves the project from its public id and
 * organization, then the specification inside that project, then an optional version and branch,
 * and loads the matching schemas ordered by name. A specification or version that can't be found
 * throws NotFoundException before any schema is read. Each loaded row becomes a SchemaDto with a
 * type and a property count read from its JSON text, its row version as Base64, and a detected
 * kind.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSchemas;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Schemas;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetSchemasQueryHandler : IQueryHandler<GetSchemasQuery, SchemaListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetSchemasQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<SchemaListDto> Handle(GetSchemasQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Resolve spec by PublicId + ProjectId
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Resolve version
        long? versionId = null;
        // The version is looked up only when a version public id is given. Its match also requires
        // the resolved specification's id, so a version of another specification yields
        // VERSION_NOT_FOUND.
        if (request.VersionPublicId.HasValue)
        {
            var version = await _dbContext.SpecVersions
                .AsNoTracking()
                .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == spec.Id)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

            versionId = version.Id;
        }

        // Resolve branch
        long? branchId = await SpecBranchResolver.ResolveBranchIdAsync(_dbContext, request.BranchPublicId, versionId, spec.Id, cancellationToken);

        // Query schemas with branch scope — explicit filters below override BranchScoped auto-filter
        var query = _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.ApiSpecificationId == spec.Id);

        // With a resolved branch, the "Branch" query filter is switched off and replaced by an
        // exact BranchId match. With no branch, that filter stays in force.
        if (branchId.HasValue)
        {
            query = query.IgnoreQueryFilters(["Branch"]).Where(s => s.BranchId == branchId.Value);
        }

        // Stacks with the branch condition, so both must hold when both ids are present.
        if (versionId.HasValue)
        {
            query = query.Where(s => s.SpecVersionId == versionId.Value);
        }

        var schemas = await query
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
                s.RefPath
            })
            .ToListAsync(cancellationToken);

        // Runs in memory on the loaded rows, so the JSON parsing below is never sent to the
        // database.
        var dtos = schemas.Select(s =>
        {
            var schemaType = ExtractSchemaType(s.JsonSchema);
            var propertyCount = CountProperties(s.JsonSchema);

            return new SchemaDto(
                s.PublicId,
                s.Name,
                s.Description,
                schemaType,
                propertyCount,
                s.CreatedAt,
                s.ModifiedAt,
                Convert.ToBase64String(s.RowVersion),
                s.JsonSchema,
                s.RefPath,
                SchemaKindDetector.DetectSchemaKind(s.JsonSchema));
        }).ToList();

        // No paging, so the count is just the length of the list.
        return new SchemaListDto(dtos, dtos.Count);
    }

    /// <summary>
    /// Returns "object" when the text isn't valid JSON or the root has no "type". It also returns
    /// "object" when the reader yields null. A non-object root makes TryGetProperty throw, and the
    /// catch turns that into "object" as well.
    /// </summary>
    private static string ExtractSchemaType(string jsonSchema)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonSchema);
            return doc.RootElement.TryGetProperty("type", out var typeEl)
                ? JsonSchemaTypeReader.ReadBaseType(typeEl) ?? "object"
                : "object";
        }
        catch
        {
            return "object";
        }
    }

    /// <summary>
    /// Counts only top-level keys of "properties"; {"properties":{"a":{},"b":{}}} gives 2. Invalid
    /// JSON, a non-object root, or a non-object "properties" gives 0.
    /// </summary>
    private static int CountProperties(string jsonSchema)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonSchema);
            return doc.RootElement.TryGetProperty("properties", out var props) && props.ValueKind == JsonValueKind.Object
                ? props.EnumerateObject().Count()
                : 0;
        }
        catch
        {
            return 0;
        }
    }
}
