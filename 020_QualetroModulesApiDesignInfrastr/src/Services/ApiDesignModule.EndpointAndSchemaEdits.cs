using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateEndpoint;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateSchema;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteEndpoint;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteSchema;
using Qualetro.Modules.ApiDesign.Application.Commands.RestoreEndpoint;
using Qualetro.Modules.ApiDesign.Application.Commands.RestoreSchema;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateEndpoint;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateSchema;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts,
    IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    public async Task<IReadOnlyList<Qualetro.Shared.Modules.FixtureConsumerDto>>
        FindFixtureExampleConsumersAsync(
            long projectId,
            string fixtureName,
            CancellationToken cancellationToken = default)
    {
        // Endpoints store their per-status example payloads on their responses
        // (EndpointResponse.Example, or the fixture binding ExampleFixtureName).
        // The fixture editor's "Used by N examples" purpose returns the set of
        // distinct endpoints whose response example is bound to the fixture or
        // carries a "fixture.<name>.<field>" ref. We walk the endpoints in the
        // project once and substring-match — the working set is bounded by the
        // project's endpoint count, which is small.
        var refNeedle = $"fixture.{fixtureName}.";

        var endpoints = await _dbContext.Endpoints.AsNoTracking()
            .Where(e => _dbContext.ApiSpecifications.Any(s => s.Id == e.ApiSpecificationId && s.ProjectId == projectId)
                        && !e.IsDeleted
                        && e.Responses.Any(r => !r.IsDeleted
                            && (r.ExampleFixtureName == fixtureName
                                || (r.Example != null && r.Example.Contains(refNeedle)))))
            .Select(e => new
            {
                e.Id,
                e.PublicId,
                e.Method,
                e.Path,
                e.Summary
            })
            .ToListAsync(cancellationToken);

        if (endpoints.Count == 0)
            return [];

        return endpoints
            .Select(e => new Qualetro.Shared.Modules.FixtureConsumerDto(
                ConsumerType: "Endpoint",
                ConsumerPublicId: e.PublicId,
                ConsumerName: string.IsNullOrWhiteSpace(e.Summary) ? e.Path : e.Summary!,
                ModuleLabel: "Endpoint Example",
                ContextPath: $"{e.Method.ToString().ToUpperInvariant()} {e.Path}"))
            .ToList();
    }

    public async Task<IReadOnlyList<CrossProjectSchemaRefDto>> GetCrossProjectSchemaRefsAsync(
        long projectId,
        CancellationToken cancellationToken = default)
    {
        // Walk every non-deleted, non-null schema blob on the project's endpoints
        // (request body and responses) and project the "$ref"s that point outside
        // the spec (see ExtractCrossProjectRefs). Tiny surface — endpoint counts
        // are bounded.
        var rows = await _dbContext.Endpoints.AsNoTracking()
            .Where(e => _dbContext.ApiSpecifications.Any(s => s.Id == e.ApiSpecificationId && s.ProjectId == projectId) && !e.IsDeleted)
            .Select(e => new
            {
                e.Id,
                e.ApiSpecificationId,
                RequestBodySchema = e.RequestBody != null && !e.RequestBody.IsDeleted ? e.RequestBody.SchemaJson : null,
                Responses = e.Responses
                    .Where(r => !r.IsDeleted && r.SchemaJson != null)
                    .Select(r => new { r.StatusCode, r.SchemaJson })
                    .ToList()
            })
            .ToListAsync(cancellationToken);

        if (rows.Count == 0) return [];

        var results = new List<CrossProjectSchemaRefDto>();
        foreach (var row in rows)
        {
            foreach (var refUri in ExtractCrossProjectRefs(row.RequestBodySchema))
                results.Add(new CrossProjectSchemaRefDto(row.Id, row.ApiSpecificationId, projectId, refUri, "requestBody"));

            foreach (var response in row.Responses)
            {
                foreach (var refUri in ExtractCrossProjectRefs(response.SchemaJson))
                    results.Add(new CrossProjectSchemaRefDto(row.Id, row.ApiSpecificationId, projectId, refUri, $"responses.{response.StatusCode}"));
            }
        }
        return results;
    }

    private static string CombineBasePath(string? basePath, string path)
    {
        if (string.IsNullOrWhiteSpace(basePath))
        {
            return path;
        }
        return basePath.TrimEnd('/') + "/" + path.TrimStart('/');
    }

    /// <summary>
    /// Updates a consumer-authored endpoint's Description, bumps Modified/By,
    /// persists, and publishes <see cref="EntityChangedIntegrationEvent"/> so
    /// connected clients refresh. Returns false when the endpoint id is unknown.
    /// </summary>
    public async Task<bool> UpdateEndpointDescriptionAsync(
        long endpointId,
        string? description,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var endpoint = await _dbContext.Endpoints
            .FirstOrDefaultAsync(e => e.Id == endpointId && !e.IsDeleted, cancellationToken);

        if (endpoint is null)
        {
            return false;
        }

        endpoint.SetDescription(description);
        endpoint.SetModified(userId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        var specVersionPublicId = await _dbContext.SpecVersions
            .Where(v => v.Id == endpoint.SpecVersionId)
            .Select(v => v.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

        await _publisher.Publish(new EntityChangedIntegrationEvent(
            specVersionPublicId,
            "endpoint",
            endpoint.PublicId,
            "updated",
            _currentUser.SignalRConnectionId), cancellationToken);

        return true;
    }

    /// <summary>
    /// Patches an endpoint's method (validated against the HttpMethodType enum),
    /// path, summary, and description through <see cref="UpdateEndpointCommand"/>.
    /// Returns false for an unknown endpoint id or an invalid verb.
    /// </summary>
    public async Task<bool> UpdateEndpointAsync(
        long endpointId,
        string? method,
        string? path,
        string? summary,
        string? description,
        long organizationId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var endpoint = await _dbContext.Endpoints
            .FirstOrDefaultAsync(e => e.Id == endpointId && !e.IsDeleted, cancellationToken);

        if (endpoint is null)
        {
            return false;
        }

        var parsedMethod = endpoint.Method;
        if (method is not null && !Enum.TryParse(method, ignoreCase: true, out parsedMethod))
        {
            return false;
        }

        var parents = await ResolveSpecParentsAsync(
            endpoint.ApiSpecificationId, endpoint.SpecVersionId, organizationId, cancellationToken);
        if (parents is null)
        {
            return false;
        }

        // Fields the caller leaves out keep their stored values; the stored RowVersion travels
        // with the command.
        string[] tags = string.IsNullOrWhiteSpace(endpoint.Tags)
            ? []
            : JsonSerializer.Deserialize<string[]>(endpoint.Tags) ?? [];

        await _mediator.Send(new UpdateEndpointCommand(
            OrganizationId: organizationId,
            ProjectPublicId: parents.Value.ProjectPublicId,
            SpecPublicId: parents.Value.SpecPublicId,
            VersionPublicId: parents.Value.SpecVersionPublicId,
            EndpointPublicId: endpoint.PublicId,
            Path: path ?? endpoint.Path,
            Method: parsedMethod,
            Summary: summary ?? endpoint.Summary ?? string.Empty,
            Description: description ?? endpoint.Description ?? string.Empty,
            OperationId: endpoint.OperationId ?? string.Empty,
            Tags: tags,
            IsDeprecated: endpoint.IsDeprecated,
            ModifierUserId: userId,
            ExpectedRowVersion: endpoint.RowVersion,
            InternalNotes: endpoint.InternalNotes), cancellationToken);

        return true;
    }

    /// <summary>
    /// Creates a brand-new endpoint under the given spec. Parses the verb,
    /// resolves the spec's project and version from the spec PublicId, and
    /// delegates to <see cref="CreateEndpointCommand"/>. Returns the new
    /// endpoint's PublicId, or null for an invalid verb or unresolvable spec.
    /// </summary>
    public async Task<Guid?> CreateEndpointAsync(
        Guid specPublicId,
        string method,
        string path,
        string? summary,
        string? description,
        long organizationId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        if (!Enum.TryParse<HttpMethodType>(method, ignoreCase: true, out var parsedMethod))
        {
            return null;
        }

        var resolved = await ResolveSpecificationProjectAsync(specPublicId, organizationId, cancellationToken);
        if (resolved is null)
            return null;

        var (projectPublicId, specVersionPublicId) = resolved.Value;
        var command = new CreateEndpointCommand(
            OrganizationId: organizationId,
            ProjectPublicId: projectPublicId,
            SpecPublicId: specPublicId,
            VersionPublicId: specVersionPublicId,
            Path: path,
            Method: parsedMethod,
            Summary: summary ?? string.Empty,
            Description: description ?? string.Empty,
            OperationId: string.Empty,
            CreatorUserId: userId);

        var detail = await _mediator.Send(command, cancellationToken);
        return detail.Id;
    }

    /// <summary>
    /// Creates a new schema scoped to the given spec. Resolves the spec's
    /// project and version and delegates to <see cref="CreateSchemaCommand"/>.
    /// Returns the new schema's PublicId, or null for an unresolvable spec.
    /// </summary>
    public async Task<Guid?> CreateSchemaAsync(
        Guid specPublicId,
        string name,
        string? jsonSchema,
        string? description,
        long organizationId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var resolved = await ResolveSpecificationProjectAsync(specPublicId, organizationId, cancellationToken);
        if (resolved is null)
            return null;

        var (projectPublicId, specVersionPublicId) = resolved.Value;
        var command = new CreateSchemaCommand(
            OrganizationId: organizationId,
            ProjectPublicId: projectPublicId,
            SpecPublicId: specPublicId,
            VersionPublicId: specVersionPublicId,
            Name: name,
            JsonSchema: jsonSchema ?? "{}",
            Description: description,
            CreatorUserId: userId);

        var detail = await _mediator.Send(command, cancellationToken);
        return detail.Id;
    }

    private static string ApplySchemaType(string currentJsonSchema, string? schemaType)
    {
        // The entity's JsonSchema column is the OpenAPI fragment as a string;
        // patch its top-level `type` key to reflect the new picker value.
        if (string.IsNullOrWhiteSpace(schemaType))
        {
            return currentJsonSchema;
        }

        try
        {
            var node = JsonNode.Parse(currentJsonSchema) as JsonObject;
            if (node is not null)
            {
                node["type"] = schemaType;
                return node.ToJsonString();
            }
        }
        catch
        {
            // Fall through to the synthesized JSON shape on malformed input —
            // the caller deserves a save rather than a 500 for odd editor state.
        }

        var fallback = new JsonObject { ["type"] = schemaType };
        return fallback.ToJsonString();
    }

    public async Task<bool> UpdateSchemaDescriptionAsync(
        long schemaId,
        string? description,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var schema = await _dbContext.Schemas
            .FirstOrDefaultAsync(s => s.Id == schemaId && !s.IsDeleted, cancellationToken);

        if (schema is null)
        {
            return false;
        }

        schema.Update(schema.Name, schema.JsonSchema, description, schema.RefPath);
        schema.SetModified(userId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        var specVersionPublicId = await _dbContext.SpecVersions
            .Where(v => v.Id == schema.SpecVersionId)
            .Select(v => v.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

        await _publisher.Publish(new EntityChangedIntegrationEvent(
            specVersionPublicId,
            "schema",
            schema.PublicId,
            "updated",
            _currentUser.SignalRConnectionId), cancellationToken);

        return true;
    }

    /// <summary>
    /// Patches a property's <c>description</c> in the schema's JSON payload.
    /// Returns false when the schema id is unknown, the row is soft-deleted,
    /// or the property name doesn't resolve in <c>properties</c> (so the
    /// caller can distinguish 404 vs success cleanly).
    /// </summary>
    public async Task<bool> UpdatePropertyDescriptionAsync(
        long schemaId,
        string propertyName,
        string? description,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var schema = await _dbContext.Schemas
            .FirstOrDefaultAsync(s => s.Id == schemaId && !s.IsDeleted, cancellationToken);

        if (schema is null)
        {
            return false;
        }

        var updatedJson = SetPropertyField(schema.JsonSchema, propertyName, "description", description);
        if (updatedJson is null)
        {
            return false;
        }

        schema.Update(schema.Name, updatedJson, schema.Description, schema.RefPath);
        schema.SetModified(userId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return true;
    }

    public async Task<bool> UpdatePropertyExampleAsync(
        long schemaId,
        string propertyName,
        string? example,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var schema = await _dbContext.Schemas
            .FirstOrDefaultAsync(s => s.Id == schemaId && !s.IsDeleted, cancellationToken);

        if (schema is null)
        {
            return false;
        }

        var updatedJson = SetPropertyField(schema.JsonSchema, propertyName, "example", example);
        if (updatedJson is null)
        {
            return false;
        }

        schema.Update(schema.Name, updatedJson, schema.Description, schema.RefPath);
        schema.SetModified(userId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        var specVersionPublicId = await _dbContext.SpecVersions
            .Where(v => v.Id == schema.SpecVersionId)
            .Select(v => v.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

        await _publisher.Publish(new EntityChangedIntegrationEvent(
            specVersionPublicId,
            "schema",
            schema.PublicId,
            "updated",
            _currentUser.SignalRConnectionId), cancellationToken);

        return true;
    }
}
