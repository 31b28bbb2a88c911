/*
 * Exports one stored version of an API specification as a downloadable file. Handle resolves the
 * project's internal id from its public id, then loads the specification scoped to that project
 * and the version scoped to that specification. It rejects versions that are neither Published nor
 * Deprecated and versions that lack an OpenAPI snapshot. The snapshot is sanitized and passed to
 * exactly one converter, chosen by the requested output format: Postman, Insomnia, or the OpenAPI
 * generator for anything else. The result carries the content, a MIME type and a file name built
 * from the spec name and version number.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.ExportSpecVersion;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Insomnia;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Postman;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ExportSpecVersionQueryHandler : IQueryHandler<ExportSpecVersionQuery, ExportResultDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IOpenApiService _openApiService;
    private readonly IPostmanService _postmanService;
    private readonly IInsomniaExportService _insomniaExportService;

    public ExportSpecVersionQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IOpenApiService openApiService,
        IPostmanService postmanService,
        IInsomniaExportService insomniaExportService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _openApiService = openApiService;
        _postmanService = postmanService;
        _insomniaExportService = insomniaExportService;
    }

    public async Task<ExportResultDto> Handle(ExportSpecVersionQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Because the lookup also filters on this project id, a spec public id from another
        // project does not match and ends in SPEC_NOT_FOUND.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, s.Name })
            .FirstOrDefaultAsync(cancellationToken);
        if (spec is null)
        {
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");
        }

        // The version must match both its public id and the internal id of the spec found above,
        // so a version of a different specification is reported as not found.
        var version = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.VersionNumber, v.Status, v.OpenApiSnapshot })
            .FirstOrDefaultAsync(cancellationToken);
        if (version is null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        if (version.Status != Domain.Enums.VersionStatus.Published && version.Status != Domain.Enums.VersionStatus.Deprecated)
        {
            throw new ValidationException("Only published or deprecated versions can be exported.", "VERSION_NOT_EXPORTABLE");
        }

        // Null, empty and whitespace-only snapshots are all rejected here, so the converters below
        // never receive a blank document.
        if (string.IsNullOrWhiteSpace(version.OpenApiSnapshot))
        {
            throw new ValidationException("Version has no OpenAPI snapshot to export.", "VERSION_NO_SNAPSHOT");
        }

        // Sanitize markdown descriptions before exporting
        var sanitized = DescriptionMarkdownSanitizer.SanitizeOpenApiJson(version.OpenApiSnapshot);

        string content;
        string contentType;
        string extension;

        if (request.OutputFormat == Domain.Enums.SpecificationFormat.Postman)
        {
            content = await _postmanService.ConvertFromOpenApiAsync(sanitized, spec.Name, version.VersionNumber);
            contentType = "application/json";
            extension = "postman_collection.json";
        }
        else if (request.OutputFormat == Domain.Enums.SpecificationFormat.Insomnia)
        {
            content = await _insomniaExportService.ConvertFromOpenApiAsync(sanitized, spec.Name, version.VersionNumber);
            contentType = "application/json";
            extension = "insomnia_export.json";
        }
        else
        {
            // Every format other than Postman and Insomnia lands here, with the snapshot read as
            // JSON input. Only Json gets a JSON content type and extension; every other value is
            // labelled YAML.
            content = await _openApiService.GenerateAsync(sanitized, Domain.Enums.SpecificationFormat.Json, request.OutputFormat);
            contentType = request.OutputFormat == Domain.Enums.SpecificationFormat.Json ? "application/json" : "application/x-yaml";
            extension = request.OutputFormat == Domain.Enums.SpecificationFormat.Json ? "json" : "yaml";
        }

        // For example, a spec named "My API" at version number 3 exported to Postman gives
        // "my-api-v3.postman_collection.json".
        var fileName = $"{SanitizeFileName(spec.Name)}-v{version.VersionNumber}.{extension}";
        return new ExportResultDto(content, request.OutputFormat, contentType, fileName);
    }

    /// <summary>
    /// Each character the platform reports as invalid in file names becomes '-', then the name is
    /// lowercased and spaces become '-'. For example, "Pets/Store v2" becomes "pets-store-v2". The
    /// invalid set differs between operating systems, so the same name can produce different
    /// results on different platforms.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var result = name;
        foreach (var c in invalid)
        {
            result = result.Replace(c, '-');
        }
        return result.ToLowerInvariant().Replace(' ', '-');
    }
}
