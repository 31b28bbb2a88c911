/*
 * Exports one specification of a project as a file. It resolves the project from its public id,
 * loads the specification within that project or throws NotFoundException, and picks one of its
 * non-deleted versions. The OpenAPI JSON is built for that version, or for the specification
 * itself when it has none, then has its descriptions sanitized. That JSON is returned as is or
 * converted by the OpenAPI service into the requested format, together with a content type and a
 * file name.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.ExportApiSpec;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ExportApiSpecQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IOpenApiDocumentBuilder documentBuilder,
    IOpenApiService openApiService)
    : IQueryHandler<ExportApiSpecQuery, ExportResultDto>
{
    public async Task<ExportResultDto> Handle(ExportApiSpecQuery request, CancellationToken cancellationToken)
    {
        // Filtering on both public id and project gives a specification from another project the
        // same not-found error as a missing one.
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);
        var spec = await dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Versions are ordered by the Status enum's ascending value, then newest first; the cast
        // to long? makes an empty result null rather than 0.
        var latestVersionId = await dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id && !v.IsDeleted)
            .OrderBy(v => v.Status)
            .ThenByDescending(v => v.CreatedAt)
            .Select(v => (long?)v.Id)
            .FirstOrDefaultAsync(cancellationToken);

        string openApiJson;
        if (latestVersionId.HasValue)
            openApiJson = await documentBuilder.BuildDocumentForVersionAsync(spec.Id, latestVersionId.Value, SpecificationFormat.Json, cancellationToken);
        else
            openApiJson = await documentBuilder.BuildDocumentAsync(spec.Id, SpecificationFormat.Json, cancellationToken);

        // Sanitizing before conversion means every output format carries the sanitized
        // descriptions.
        openApiJson = DescriptionMarkdownSanitizer.SanitizeOpenApiJson(openApiJson);

        string output;
        if (request.OutputFormat == SpecificationFormat.Json)
        {
            output = openApiJson;
        }
        else
        {
            // Conversion always starts from JSON, since that is the only form built above.
            output = await openApiService.GenerateAsync(openApiJson, SpecificationFormat.Json, request.OutputFormat);
        }

        // YAML is labelled and named as YAML; Postman and Insomnia are JSON, named as in ExportSpecVersion.
        var (contentType, extension) = request.OutputFormat switch
        {
            SpecificationFormat.Yaml => ("application/x-yaml", "yaml"),
            SpecificationFormat.Postman => ("application/json", "postman_collection.json"),
            SpecificationFormat.Insomnia => ("application/json", "insomnia_export.json"),
            _ => ("application/json", "json")
        };
        // A specification named "My API" with Version 2 exported as YAML gives "my-api-2.yaml";
        // the version part is not sanitized.
        var fileName = $"{SanitizeFileName(spec.Name)}-{spec.Version}.{extension}";

        return new ExportResultDto(output, request.OutputFormat, contentType, fileName);
    }

    /// <summary>
    /// Replaces each character the current platform forbids in file names with a hyphen, then
    /// lowercases and turns spaces into hyphens, so the result differs between operating systems.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        var result = name;
        foreach (var c in invalid)
            result = result.Replace(c, '-');
        return result.ToLowerInvariant().Replace(' ', '-');
    }
}
