using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.ImportApiSpec;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Insomnia;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Postman;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Imports an OpenAPI (JSON/YAML, Swagger 2.0 converted to 3.0), Postman or Insomnia document as a
/// new specification of the project with its initial draft version, in one transaction: component
/// schemas, the response, parameter, request-body, security-scheme and header components, tags,
/// optional folders, and the endpoints with their parameters, request bodies, responses, response
/// headers and security requirements. A content that does not parse, or ValidateOnly, creates
/// nothing and returns the same result shape.
/// </summary>
public class ImportApiSpecCommandHandler : ICommandHandler<ImportApiSpecCommand, ImportResultDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IBillingModule _billing;
    private readonly IImportFormatDetector _formatDetector;
    private readonly IOpenApiService _openApiService;
    private readonly IOpenApiVersionConverter _versionConverter;
    private readonly IPostmanImportService _postmanImporter;
    private readonly IInsomniaImportService _insomniaImporter;

    public ImportApiSpecCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IBillingModule billing,
        IImportFormatDetector formatDetector,
        IOpenApiService openApiService,
        IOpenApiVersionConverter versionConverter,
        IPostmanImportService postmanImporter,
        IInsomniaImportService insomniaImporter)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _billing = billing;
        _formatDetector = formatDetector;
        _openApiService = openApiService;
        _versionConverter = versionConverter;
        _postmanImporter = postmanImporter;
        _insomniaImporter = insomniaImporter;
    }

    public async Task<ImportResultDto> Handle(ImportApiSpecCommand request, CancellationToken cancellationToken)
    {
        // The project is checked even when only validating, as the command's access rules say.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Format detection, parsing, conversion and schema-name shortening all happen here, before
        // anything is written.
        var prepared = await SpecImportPreparation.PrepareAsync(
            request.Content,
            request.Format,
            request.ConvertToOpenApi31,
            request.ShortenSchemaNames,
            _formatDetector,
            _openApiService,
            _versionConverter,
            _postmanImporter,
            _insomniaImporter);

        var parse = prepared.Parse;
        // A failed parse or ValidateOnly returns before the billing limit, the duplicate check and
        // any write.
        if (!parse.Success || request.ValidateOnly)
            return SpecImportPreparation.ToResult(prepared, request.CreateFoldersFromTags);

        // For example, a blank title and version give "Imported API" version "1.0.0".
        var name = string.IsNullOrWhiteSpace(parse.Title) ? "Imported API" : parse.Title.Trim();
        var version = string.IsNullOrWhiteSpace(parse.SpecVersion) ? "1.0.0" : parse.SpecVersion.Trim();

        // Same limit and uniqueness rules as CreateApiSpec.
        var currentSpecCount = await _dbContext.ApiSpecifications.CountAsync(s => s.ProjectId == projectId, cancellationToken);
        // The count excludes the spec being imported.
        await _billing.CheckLimitAsync(request.OrganizationId, "specs_per_project", currentSpecCount, cancellationToken);

        // The name and version are compared after trimming, with exact matching.
        var exists = await _dbContext.ApiSpecifications.AnyAsync(
            s => s.ProjectId == projectId && s.Name == name && s.Version == version,
            cancellationToken);
        if (exists)
            throw new ConflictException($"Specification '{name}' version '{version}' already exists.", "SPEC_VERSION_EXISTS");

        // Postman and Insomnia carry no OpenAPI version; they take 3.1 only when it was asked for.
        var openApiVersion = parse.Version ?? (request.ConvertToOpenApi31 ? OpenApiVersion.V3_1 : OpenApiVersion.V3_0);
        var spec = ApiSpecification.Create(projectId, name, version, openApiVersion, parse.Description);
        spec.SetImportedContent(prepared.Content, prepared.Format, parse.ServerUrl, parse.ContactEmail, parse.LicenseIdentifier);
        spec.SetCreated(request.CreatorUserId);

        // With a retrying execution strategy, EF Core requires a user transaction to run inside
        // ExecuteAsync, so a retry replays the whole block.
        await _dbContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var tx = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

            _dbContext.ApiSpecifications.Add(spec);
            // Saved first because SpecVersion.Create needs spec.Id.
            await _dbContext.SaveChangesAsync(cancellationToken);

            var specVersion = SpecVersion.Create(spec.Id, version);
            specVersion.SetCreated(request.CreatorUserId);
            _dbContext.SpecVersions.Add(specVersion);
            // Saved so that specVersion.Id exists for every row imported below.
            await _dbContext.SaveChangesAsync(cancellationToken);

            await ImportContentAsync(request, prepared, spec.Id, specVersion.Id, cancellationToken);

            // Nothing is kept unless every part of the document was stored.
            await tx.CommitAsync(cancellationToken);
        });

        return SpecImportPreparation.ToResult(prepared, request.CreateFoldersFromTags, spec.PublicId, spec.Name, spec.Version);
    }

    private async Task ImportContentAsync(
        ImportApiSpecCommand request,
        PreparedSpecImport prepared,
        long specId,
        long versionId,
        CancellationToken cancellationToken)
    {
        var parse = prepared.Parse;
        var renames = prepared.SchemaRenames;
        var userId = request.CreatorUserId;
        // Rewrites $refs to shortened schema names; returns null for null input.
        string? Json(string? json) => SpecImportPreparation.RewriteSchemaRefs(json, renames);

        // Component schemas first: every other part links to them by id. With shortened names the
        // original name stays in RefPath (so refs to it keep resolving on export) unless
        // DiscardOriginalSchemaNames asks for it to be dropped.
        var schemas = new Dictionary<string, Schema>(StringComparer.Ordinal);
        foreach (var parsed in parse.Schemas)
        {
            // A schema missing from renames keeps its parsed name.
            var storedName = renames.GetValueOrDefault(parsed.Name, parsed.Name);
            var refName = request.DiscardOriginalSchemaNames ? storedName : parsed.Name;
            // A schema without JSON is stored as "{}".
            var schema = Schema.Create(specId, storedName, Json(parsed.JsonSchema) ?? "{}", parsed.Description, versionId,
                SpecImportPreparation.ComponentSchemaRefPrefix + refName);
            schema.SetCreated(userId);
            _dbContext.Schemas.Add(schema);
            // The key is the original name, because refs in the document use it. A duplicate name
            // adds a second row, but lookups resolve to the last one.
            schemas[parsed.Name] = schema;
        }
        // Saved so that SchemaId can return real ids to the components and endpoints below.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Returns null when the ref is not a component schema or names a schema that was not
        // imported.
        long? SchemaId(string? schemaRef) =>
            SpecImportPreparation.SchemaRefName(schemaRef) is { } refName && schemas.TryGetValue(refName, out var s) ? s.Id : null;

        // Reusable components.
        var headerComponents = new Dictionary<string, HeaderComponent>(StringComparer.Ordinal);
        foreach (var parsed in parse.HeaderComponents)
        {
            // The RefPath uses the trimmed name, while the dictionary key keeps the name as
            // parsed, and refs are matched against that key.
            var component = HeaderComponent.Create(specId, parsed.Name, ToSchemaType(parsed.SchemaType), parsed.Required,
                parsed.Description, parsed.SchemaFormat, SchemaId(parsed.SchemaRef), parsed.Example, parsed.DefaultValue,
                parsed.IsDeprecated, versionId, $"#/components/headers/{parsed.Name.Trim()}");
            component.SetCreated(userId);
            _dbContext.HeaderComponents.Add(component);
            headerComponents[parsed.Name] = component;
        }

        // Parsed headers are kept beside each component, because they can only be stored once the
        // component has an id.
        var responseComponents = new Dictionary<string, (ResponseComponent Entity, IReadOnlyList<ParsedResponseHeader>? Headers)>(StringComparer.Ordinal);
        foreach (var parsed in parse.ResponseComponents)
        {
            var component = ResponseComponent.Create(specId, parsed.Name, parsed.Description, parsed.ContentType ?? "application/json",
                SchemaId(parsed.SchemaRef), Json(parsed.SchemaJson), parsed.Headers, null, versionId,
                $"#/components/responses/{parsed.Name.Trim()}");
            component.SetCreated(userId);
            _dbContext.ResponseComponents.Add(component);
            responseComponents[parsed.Name] = (component, parsed.ResponseHeaders);
        }

        var parameterComponents = new Dictionary<string, ParameterComponent>(StringComparer.Ordinal);
        foreach (var parsed in parse.ParameterComponents)
        {
            // Enum.Parse throws on an unknown location, which ends the import before the commit,
            // so nothing is kept.
            var component = ParameterComponent.Create(specId, parsed.Name, Enum.Parse<ParameterLocation>(parsed.In, ignoreCase: true),
                ToSchemaType(parsed.SchemaType), parsed.Required, parsed.Description, parsed.SchemaFormat, SchemaId(parsed.SchemaRef),
                specVersionId: versionId, refPath: $"#/components/parameters/{parsed.Name.Trim()}");
            component.SetCreated(userId);
            _dbContext.ParameterComponents.Add(component);
            parameterComponents[parsed.Name] = component;
        }

        var requestBodyComponents = new Dictionary<string, RequestBodyComponent>(StringComparer.Ordinal);
        foreach (var parsed in parse.RequestBodyComponents)
        {
            var component = RequestBodyComponent.Create(specId, parsed.Name, parsed.Required, parsed.Description, parsed.ContentType,
                SchemaId(parsed.SchemaRef), Json(parsed.SchemaJson), null, versionId, $"#/components/requestBodies/{parsed.Name.Trim()}");
            component.SetCreated(userId);
            _dbContext.RequestBodyComponents.Add(component);
            requestBodyComponents[parsed.Name] = component;
        }

        var securitySchemes = new Dictionary<string, SecuritySchemeComponent>(StringComparer.Ordinal);
        foreach (var parsed in parse.SecuritySchemeComponents)
        {
            // An unrecognised type falls back to Http, as in the generated-spec import.
            if (!Enum.TryParse<SecuritySchemeType>(parsed.Type, ignoreCase: true, out var type))
                type = SecuritySchemeType.Http;
            // A missing or unknown API key location is stored as null.
            ParameterLocation? apiKeyLocation = Enum.TryParse<ParameterLocation>(parsed.ApiKeyLocation, ignoreCase: true, out var location)
                ? location
                : null;
            var component = SecuritySchemeComponent.Create(specId, parsed.Name, type, parsed.Description, parsed.Scheme,
                parsed.BearerFormat, parsed.ApiKeyName, apiKeyLocation, parsed.OpenIdConnectUrl, parsed.FlowsJson, versionId,
                $"#/components/securitySchemes/{parsed.Name.Trim()}");
            component.SetCreated(userId);
            _dbContext.SecuritySchemeComponents.Add(component);
            securitySchemes[parsed.Name] = component;
        }

        // Tags: the document's tag definitions in their order, then tags used only by endpoints.
        var tagNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tagOrder = 0;
        var tagDefinitions = parse.TagDefinitions
            .Concat(parse.Endpoints.SelectMany(e => e.Tags).Select(t => new ParsedTagDefinition(t, null)));
        foreach (var tagDefinition in tagDefinitions)
        {
            // Dedup ignores case and surrounding spaces, and the first occurrence wins. For
            // example, a defined "Users" and an endpoint-only "users" give one tag at order 0 with
            // the definition's description.
            if (string.IsNullOrWhiteSpace(tagDefinition.Name) || !tagNames.Add(tagDefinition.Name.Trim()))
                continue;
            var tag = EndpointTag.Create(specId, tagDefinition.Name, tagDefinition.Description, null, versionId);
            tag.SetOrder(tagOrder++);
            tag.SetCreated(userId);
            _dbContext.EndpointTags.Add(tag);
        }

        // Keyed case-insensitively to match FolderNameFor results. The dictionary stays empty when
        // folders are not requested.
        var folders = new Dictionary<string, Folder>(StringComparer.OrdinalIgnoreCase);
        if (request.CreateFoldersFromTags)
        {
            var folderNames = SpecImportPreparation.FolderNames(parse);
            for (var i = 0; i < folderNames.Count; i++)
            {
                // The sort order follows the order FolderNames returns.
                var folder = Folder.Create(specId, folderNames[i], sortOrder: i, specVersionId: versionId);
                folder.SetCreated(userId);
                _dbContext.Folders.Add(folder);
                folders[folderNames[i]] = folder;
            }
        }

        // Saved so that folder and component ids exist for the endpoint links below.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Endpoints, then their parts once the endpoint ids exist.
        var endpoints = new List<(Endpoint Entity, ParsedEndpoint Parsed)>();
        for (var i = 0; i < parse.Endpoints.Count; i++)
        {
            var parsed = parse.Endpoints[i];
            // An unknown HTTP method throws and ends the import before the commit.
            var method = Enum.Parse<HttpMethodType>(parsed.Method, ignoreCase: true);
            var endpoint = Endpoint.Create(specId, parsed.Path, method, parsed.Summary, parsed.Description, parsed.OperationId, versionId);
            var tags = parsed.Tags.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).ToList();
            // Tags are stored as a JSON array, which is the form every reader parses.
            if (tags.Count > 0 || parsed.IsDeprecated)
            {
                endpoint.Update(parsed.Path, method, parsed.Summary, parsed.Description, parsed.OperationId,
                    tags.Count > 0 ? JsonSerializer.Serialize(tags) : null, parsed.IsDeprecated);
            }
            // The sort order is the endpoint's position in the parsed document.
            endpoint.UpdateSortOrder(i);
            // An endpoint whose folder was not created stays outside any folder.
            if (SpecImportPreparation.FolderNameFor(parsed) is { } folderName && folders.TryGetValue(folderName, out var folder))
                endpoint.MoveToFolder(folder.Id);
            endpoint.SetCreated(userId);
            _dbContext.Endpoints.Add(endpoint);
            endpoints.Add((endpoint, parsed));
        }
        // Saved so that the endpoint ids exist for parameters, bodies, responses and security.
        await _dbContext.SaveChangesAsync(cancellationToken);

        var responseHeaders = new List<(EndpointResponse Response, IReadOnlyList<ParsedResponseHeader> Headers)>();
        foreach (var (endpoint, parsed) in endpoints)
        {
            // The index p is the sort order, so skipped parameters leave gaps.
            for (var p = 0; p < parsed.Parameters.Count; p++)
            {
                var parameter = parsed.Parameters[p];
                // A parameter with no name or an unknown location is skipped, not rejected.
                if (string.IsNullOrWhiteSpace(parameter.Name)
                    || !Enum.TryParse<ParameterLocation>(parameter.In, ignoreCase: true, out var parameterLocation))
                    continue;

                var entity = EndpointParameter.Create(endpoint.Id, parameter.Name, parameterLocation, ToSchemaType(parameter.SchemaType),
                    parameter.Required, parameter.Description, SchemaId(parameter.SchemaRef), parameter.SchemaFormat, parameter.Example,
                    parameter.DefaultValue, Json(parameter.SchemaJson));
                if (parameter.ParameterComponentRef is not null && parameterComponents.TryGetValue(parameter.ParameterComponentRef, out var parameterComponent))
                    entity.LinkParameterComponent(parameterComponent.Id);
                entity.UpdateSortOrder(p);
                entity.SetCreated(userId);
                _dbContext.EndpointParameters.Add(entity);
            }

            if (parsed.RequestBody is { } body)
            {
                var entity = EndpointRequestBody.Create(endpoint.Id, body.ContentType ?? "application/json", body.Required,
                    body.Description, Json(body.SchemaJson), SchemaId(body.SchemaRef));
                if (body.RequestBodyComponentRef is not null && requestBodyComponents.TryGetValue(body.RequestBodyComponentRef, out var bodyComponent))
                    entity.LinkRequestBodyComponent(bodyComponent.Id);
                entity.SetCreated(userId);
                _dbContext.EndpointRequestBodies.Add(entity);
            }

            foreach (var response in parsed.Responses)
            {
                var entity = EndpointResponse.Create(endpoint.Id, response.StatusCode, response.Description,
                    response.ContentType ?? "application/json", Json(response.SchemaJson), SchemaId(response.SchemaRef));
                if (response.ResponseComponentRef is not null && responseComponents.TryGetValue(response.ResponseComponentRef, out var responseComponent))
                    entity.LinkResponseComponent(responseComponent.Entity.Id);
                entity.SetCreated(userId);
                _dbContext.EndpointResponses.Add(entity);
                // Headers are deferred until the response has an id.
                if (response.Headers is { Count: > 0 })
                    responseHeaders.Add((entity, response.Headers));
            }

            // An operation without its own security requirements inherits the document's; an
            // explicit empty list means none.
            var security = parsed.Security ?? parse.DocumentSecurity ?? [];
            // The sort order counts only requirements that were stored.
            var sortOrder = 0;
            foreach (var requirement in security)
            {
                // A requirement naming a scheme that was not imported is skipped.
                if (!securitySchemes.TryGetValue(requirement.SchemeName, out var scheme))
                    continue;
                // Empty scopes are stored as null, not as "[]".
                var scopes = requirement.Scopes.Count > 0 ? JsonSerializer.Serialize(requirement.Scopes) : null;
                var entity = EndpointSecurityScheme.Create(endpoint.Id, scheme.Id, scopes, sortOrder++);
                entity.SetCreated(userId);
                _dbContext.EndpointSecuritySchemes.Add(entity);
            }
        }
        // Saved so that the response ids exist for their headers.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Response headers need the ids of the responses and response components they belong to.
        foreach (var (response, headers) in responseHeaders)
            AddResponseHeaders(headers, response.Id, null, headerComponents);
        foreach (var (component, headers) in responseComponents.Values)
        {
            if (headers is { Count: > 0 })
                AddResponseHeaders(headers, null, component.Id, headerComponents);
        }
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The callers pass exactly one owner id. The header's list index is its sort order, so unnamed
    /// headers that are skipped leave gaps.
    /// </summary>
    private void AddResponseHeaders(
        IReadOnlyList<ParsedResponseHeader> headers,
        long? endpointResponseId,
        long? responseComponentId,
        IReadOnlyDictionary<string, HeaderComponent> headerComponents)
    {
        for (var i = 0; i < headers.Count; i++)
        {
            var header = headers[i];
            if (string.IsNullOrWhiteSpace(header.Name))
                continue;
            long? headerComponentId = header.HeaderComponentRef is not null && headerComponents.TryGetValue(header.HeaderComponentRef, out var component)
                ? component.Id
                : null;
            _dbContext.ResponseHeaders.Add(ResponseHeader.Create(endpointResponseId, responseComponentId, header.Name,
                ToSchemaType(header.SchemaType), header.Required, header.Description, header.SchemaFormat, header.Example,
                headerComponentId, i));
        }
    }

    /// <summary>A missing or unknown JSON Schema type is stored as string.</summary>
    private static SchemaType ToSchemaType(string? schemaType) =>
        Enum.TryParse<SchemaType>(schemaType, ignoreCase: true, out var type) ? type : SchemaType.String;
}
