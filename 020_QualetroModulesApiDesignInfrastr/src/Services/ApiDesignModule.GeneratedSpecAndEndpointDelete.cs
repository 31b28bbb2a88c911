/*
 * Builds a new API specification from AI-generated JSON, and deletes an endpoint by sending a
 * mediator command. CreateSpecFromGeneratedContentAsync parses the payload and checks that the
 * project belongs to the organization. It then creates the spec, a fixed "1.0.0" version, schemas,
 * security schemes and endpoints with their parameters and responses. Saves happen in stages so
 * each new row's Id is populated before child rows use it, and a failure partway leaves the rows
 * already saved in place. DeleteEndpointAsync returns false instead of throwing when the endpoint
 * or its parents cannot be found.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteEndpoint;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    public async Task<CreatedSpecFromAiDto> CreateSpecFromGeneratedContentAsync(
        long organizationId,
        Guid projectPublicId,
        long userId,
        string generatedSpecJson,
        CancellationToken cancellationToken = default)
    {
        // Property names match case-insensitively, so "title" and "Title" both bind; malformed
        // JSON throws a JsonException from the deserializer rather than reaching the null check.
        var payload = JsonSerializer.Deserialize<GeneratedSpecPayload>(generatedSpecJson, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
        // Null here means the input was the JSON literal null.
        if (payload == null)
        {
            throw new ValidationException("Invalid generated spec JSON.");
        }

        // Only the Id is projected; a missing project, a deleted one or one in another
        // organization all raise the same NotFoundException.
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.PublicId == projectPublicId && p.OrganizationId == organizationId && !p.IsDeleted)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException($"Project {projectPublicId} not found");

        // A payload without a title gets "Generated API", and the spec is always created as
        // OpenAPI 3.1 with version "1.0.0".
        var spec = ApiSpecification.Create(project.Id, payload.Title ?? "Generated API", "1.0.0", OpenApiVersion.V3_1, payload.Description, null);
        spec.SetCreated(userId);
        _dbContext.ApiSpecifications.Add(spec);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The version references spec.Id, so the spec must be saved first.
        var version = SpecVersion.Create(spec.Id, "1.0.0", null);
        version.SetCreated(userId);
        _dbContext.SpecVersions.Add(version);
        await _dbContext.SaveChangesAsync(cancellationToken);

        var schemaCount = 0;
        // Schema names map to ids case-insensitively, so a response SchemaRef of "user" finds a
        // schema named "User"; a duplicate name keeps the later id in the map, though both rows
        // are created.
        var schemaIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        if (payload.Schemas != null)
        {
            foreach (var schemaPayload in payload.Schemas)
            {
                var jsonSchema = BuildJsonSchemaString(schemaPayload);
                var schema = Schema.Create(spec.Id, schemaPayload.Name, jsonSchema, schemaPayload.Description, version.Id, ComponentSchemaRefPrefix + schemaPayload.Name, null);
                schema.SetCreated(userId);
                _dbContext.Schemas.Add(schema);
                // Saving per schema makes schema.Id available for the map on the next line.
                await _dbContext.SaveChangesAsync(cancellationToken);

                schemaIds[schemaPayload.Name] = schema.Id;
                schemaCount++;
            }
        }

        var securitySchemeCount = 0;
        if (payload.SecuritySchemes != null)
        {
            foreach (var securityScheme in payload.SecuritySchemes)
            {
                // A missing type defaults to "http", and an unrecognised type also falls back to
                // Http.
                if (!Enum.TryParse<SecuritySchemeType>(securityScheme.Type ?? "http", ignoreCase: true, out var schemeType))
                {
                    schemeType = SecuritySchemeType.Http;
                }

                ParameterLocation? location = null;
                // The location stays null when In is absent or does not name a ParameterLocation.
                if (securityScheme.In != null && Enum.TryParse<ParameterLocation>(securityScheme.In, ignoreCase: true, out var parsedLocation))
                {
                    location = parsedLocation;
                }

                var component = SecuritySchemeComponent.Create(spec.Id, securityScheme.Name, schemeType, null, securityScheme.Scheme, securityScheme.BearerFormat, securityScheme.ParameterName, location, null, null, version.Id, null);
                component.SetCreated(userId);
                _dbContext.SecuritySchemeComponents.Add(component);
                securitySchemeCount++;
            }

            // One save covers all schemes because no later step needs their ids.
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        var endpointCount = 0;
        if (payload.Endpoints != null)
        {
            foreach (var endpointPayload in payload.Endpoints)
            {
                // Endpoints with an unrecognised HTTP method are skipped entirely and are not
                // counted.
                if (!Enum.TryParse<HttpMethodType>(endpointPayload.Method, ignoreCase: true, out var method))
                {
                    continue;
                }

                var endpoint = Endpoint.Create(spec.Id, endpointPayload.Path, method, endpointPayload.Summary, endpointPayload.Description, endpointPayload.OperationId, version.Id, null);
                endpoint.SetCreated(userId);
                _dbContext.Endpoints.Add(endpoint);
                // The endpoint is saved before its children because they reference endpoint.Id.
                await _dbContext.SaveChangesAsync(cancellationToken);

                if (endpointPayload.Parameters != null)
                {
                    foreach (var parameter in endpointPayload.Parameters)
                    {
                        // A parameter whose location does not parse is dropped silently.
                        if (!Enum.TryParse<ParameterLocation>(parameter.In, ignoreCase: true, out var parameterLocation))
                        {
                            continue;
                        }

                        // A missing or unparseable type becomes String.
                        if (!Enum.TryParse<SchemaType>(parameter.Type ?? "string", ignoreCase: true, out var parameterType))
                        {
                            parameterType = SchemaType.String;
                        }

                        var endpointParameter = EndpointParameter.Create(endpoint.Id, parameter.Name, parameterLocation, parameterType, parameter.Required, parameter.Description, null, null, null, null, null);
                        endpointParameter.SetCreated(userId);
                        _dbContext.EndpointParameters.Add(endpointParameter);
                    }
                }

                if (endpointPayload.Responses != null)
                {
                    foreach (var response in endpointPayload.Responses)
                    {
                        long? schemaId = null;
                        // A SchemaRef that names no created schema leaves the response without a
                        // schema; the content type is always "application/json".
                        if (response.SchemaRef != null && schemaIds.TryGetValue(response.SchemaRef, out var referencedSchemaId))
                        {
                            schemaId = referencedSchemaId;
                        }

                        var endpointResponse = EndpointResponse.Create(endpoint.Id, response.StatusCode, response.Description, "application/json", null, schemaId);
                        endpointResponse.SetCreated(userId);
                        _dbContext.EndpointResponses.Add(endpointResponse);
                    }
                }

                // Parameters and responses for this endpoint are saved together, and the count
                // rises only after that save completes.
                await _dbContext.SaveChangesAsync(cancellationToken);
                endpointCount++;
            }
        }

        // The counts report rows created, so skipped endpoints and parameters are excluded.
        return new CreatedSpecFromAiDto(spec.PublicId, spec.Name, "1.0.0", endpointCount, schemaCount, securitySchemeCount);
    }

    public async Task<bool> DeleteEndpointAsync(
        long endpointId,
        long organizationId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        // The endpoint is not filtered by organization here; organizationId is applied only
        // through ResolveSpecParentsAsync below.
        var endpoint = await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => e.Id == endpointId && !e.IsDeleted)
            .Select(e => new { e.PublicId, e.ApiSpecificationId, e.SpecVersionId })
            .FirstOrDefaultAsync(cancellationToken);
        if (endpoint == null)
        {
            return false;
        }

        var parents = await ResolveSpecParentsAsync(endpoint.ApiSpecificationId, endpoint.SpecVersionId, organizationId, cancellationToken);
        // No parent identifiers means the endpoint is reported as not deleted, the same result as
        // a missing endpoint.
        if (!parents.HasValue)
        {
            return false;
        }

        var (projectPublicId, organizationPublicId, workspacePublicId) = parents.Value;
        // The command carries public ids, resolved from the internal spec and version ids.
        var command = new DeleteEndpointCommand(organizationId, organizationPublicId, projectPublicId, workspacePublicId, endpoint.PublicId, userId);
        await _mediator.Send(command, cancellationToken);
        // True is returned once Send completes; any exception thrown while handling the command
        // propagates to the caller.
        return true;
    }
}
