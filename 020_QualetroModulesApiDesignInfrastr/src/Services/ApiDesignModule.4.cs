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
    public async Task<SchemaSnapshotDto?> GetSchemaSnapshotByPublicIdAsync(
        Guid schemaPublicId,
        CancellationToken cancellationToken = default)
    {
        var schema = await _dbContext.Schemas.AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == schemaPublicId && !s.IsDeleted, cancellationToken);

        return schema is null
            ? null
            : new SchemaSnapshotDto(schema.Id, schema.PublicId, schema.Name, schema.SpecVersionId,
                schema.JsonSchema, TryParseType(schema.JsonSchema));
    }

    public async Task<SchemaSnapshotDto?> GetSchemaSnapshotInProjectAsync(
        Guid schemaPublicId,
        long projectId,
        CancellationToken cancellationToken = default)
    {
        var schema = await _dbContext.Schemas.AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == schemaPublicId
                                      && s.OwnerProjectId == projectId
                                      && !s.IsDeleted,
                cancellationToken);

        return schema is null
            ? null
            : new SchemaSnapshotDto(schema.Id, schema.PublicId, schema.Name, schema.SpecVersionId,
                schema.JsonSchema, TryParseType(schema.JsonSchema));
    }

    public async Task<IReadOnlyList<Qualetro.Shared.Modules.FixtureConsumerDto>>
        FindFixtureExampleConsumersAsync(
            long projectId,
            string fixtureName,
            CancellationToken cancellationToken = default)
    {
        // Endpoints store their per-status example payloads as JSON strings on
        // the row (see Endpoint.ExampleResponse). The fixture editor's "Used
        // by N examples" purpose returns the set of distinct endpoints whose
        // ExampleResponse string carries a "body:fixture.<name>.<field>" ref
        // (or the generic markdown `fixture.<name>.<field>` form). We walk the
        // endpoints in the project once and substring-match — the working set
        // is bounded by the project's endpoint count, which is small.
        var refNeedle = $"fixture.{fixtureName}.";

        var endpoints = await _dbContext.Endpoints.AsNoTracking()
            .Where(e => e.OwnerProjectId == projectId
                        && !e.IsDeleted
                        && e.ExampleResponse != null
                        && e.ExampleResponse.Contains(refNeedle))
            .Select(e => new
            {
                e.Id,
                e.PublicId,
                e.Method,
                e.Path,
                e.Summary,
                e.ExampleResponse
            })
            .ToListAsync(cancellationToken);

        if (endpoints.Count == 0)
            return [];

        return endpoints
            .Select(e => new Qualetro.Shared.Modules.FixtureConsumerDto(
                Kind: Qualetro.Shared.Enums.FixtureConsumerKind.Example,
                ConsumerType: "Endpoint",
                ConsumerPublicId: e.PublicId,
                ConsumerId: e.Id,
                ConsumerName: string.IsNullOrWhiteSpace(e.Summary) ? e.Path : e.Summary!,
                ConsumerHref: $"/api-designs/endpoints/{e.Id}"))
            .ToList();
    }

    public async Task<IReadOnlyList<CrossProjectSchemaRefDto>> GetCrossProjectSchemaRefsAsync(
        long projectId,
        CancellationToken cancellationToken = default)
    {
        // Walk every non-deleted, non-null `SchemaRefs` blob on the project's
        // endpoints, deserialize once, and project the rows whose link points
        // outside the project. Tiny surface — endpoint counts are bounded.
        var rows = await _dbContext.Endpoints.AsNoTracking()
            .Where(e => e.OwnerProjectId == projectId
                        && !e.IsDeleted
                        && e.SchemaRefs != null)
            .Select(e => new
            {
                e.Id,
                ProjectPublicId = _dbContext.Projects
                    .Where(p => p.Id == e.OwnerProjectId)
                    .Select(p => (Guid?)p.PublicId)
                    .FirstOrDefault(),
                OwnerOrgPublicId = _dbContext.Projects
                    .Where(p => p.Id == e.OwnerProjectId)
                    .Select(p => (string?)p.OrganizationPublicId)
                    .FirstOrDefault(),
                OwnerOrgName = _dbContext.Projects
                    .Where(p => p.Id == e.OwnerProjectId)
                    .SelectMany(p => _dbContext.Organizations
                        .Where(o => o.PublicId == p.OrganizationPublicId)
                        .Select(o => (string?)o.Name))
                    .FirstOrDefault(),
                ProjectName = _dbContext.Projects
                    .Where(p => p.Id == e.OwnerProjectId)
                    .Select(p => (string?)p.Name)
                    .FirstOrDefault(),
                e.SchemaRefs
            })
            .ToListAsync(cancellationToken);

        if (rows.Count == 0) return [];

        // Resolve target schema names for every link in one shot — small N.
        var targetIds = new HashSet<Guid>();
        foreach (var row in rows)
        {
            var links = Qualetro.Modules.ApiDesign.Application.Common.EndpointSchemaRefCodec.Decode(row.SchemaRefs);
            foreach (var r in links)
            {
                if (row.ProjectPublicId is { } owned &&
                    string.Equals(r.ProjectPublicId, owned.ToString(), StringComparison.OrdinalIgnoreCase))
                    continue;
                targetIds.Add(r.SchemaPublicId);
            }
        }

        var schemaNames = await _dbContext.Schemas.AsNoTracking()
            .Where(s => targetIds.Contains(s.PublicId) && !s.IsDeleted)
            .Select(s => new { s.PublicId, s.Name })
            .ToDictionaryAsync(s => s.PublicId, s => s.Name, cancellationToken);

        var results = new List<CrossProjectSchemaRefDto>();
        foreach (var row in rows)
        {
            var links = Qualetro.Modules.ApiDesign.Application.Common.EndpointSchemaRefCodec.Decode(row.SchemaRefs);
            foreach (var r in links)
            {
                if (row.ProjectPublicId is { } owned &&
                    string.Equals(r.ProjectPublicId, owned.ToString(), StringComparison.OrdinalIgnoreCase))
                    continue;

                schemaNames.TryGetValue(r.SchemaPublicId, out var targetName);

                results.Add(new CrossProjectSchemaRefDto(
                    SourceEndpointId: row.Id,
                    TargetSchemaPublicId: r.SchemaPublicId,
                    TargetSchemaName: targetName ?? r.SchemaPublicId.ToString(),
                    TargetProjectPublicId: Guid.TryParse(r.ProjectPublicId, out var pid) ? pid : default,
                    TargetProjectName: r.ProjectName ?? string.Empty,
                    TargetOrganizationPublicId: Guid.TryParse(r.OrganizationPublicId, out var oid) ? oid : default,
                    TargetOrganizationName: r.OrganizationName ?? string.Empty));
            }
        }
        return results;
    }

    public async Task<IReadOnlyDictionary<long, int>> GetEndpointCountsByProjectAsync(
        IEnumerable<long> projectIds,
        CancellationToken cancellationToken = default)
    {
        var ids = projectIds as ICollection<long> ?? projectIds.ToList();
        if (ids.Count == 0) return new Dictionary<long, int>();

        var counts = await _dbContext.Endpoints.AsNoTracking()
            .Where(e => ids.Contains(e.OwnerProjectId) && !e.IsDeleted)
            .GroupBy(e => e.OwnerProjectId)
            .Select(g => new { ProjectId = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        var dict = counts.ToDictionary(c => c.ProjectId, c => c.Count);
        foreach (var id in ids)
            dict.TryAdd(id, 0);
        return dict;
    }

    public async Task<IReadOnlyList<EndpointPathDto>> GetEndpointPathsForProjectAsync(
        long projectId,
        CancellationToken cancellationToken = default)
    {
        var projects = _dbContext.Projects;
        var versions = _dbContext.SpecVersions;
        var specs = _dbContext.ApiSpecifications;

        // Project the joined view once; cross-context FKs are by value.
        // We materialise only the columns the API Center catalogue needs.
        var flat = await
            (from e in _dbContext.Endpoints.AsNoTracking()
             where e.OwnerProjectId == projectId && !e.IsDeleted
             join p in projects.AsNoTracking() on e.OwnerProjectId equals p.Id
             join v in versions.AsNoTracking() on e.SpecVersionId equals v.Id
             join s in specs.AsNoTracking() on v.ApiSpecificationId equals s.Id
             select new
             {
                 e.PublicId,
                 ProjectPublicId = p.PublicId,
                 ProjectName = p.Name,
                 ProjectOrgUuid = p.OrganizationPublicId,
                 OrgName = _dbContext.Organizations
                     .Where(o => o.PublicId == p.OrganizationPublicId)
                     .Select(o => o.Name)
                     .FirstOrDefault(),
                 e.Method,
                 e.Path,
                 e.Summary,
                 SpecPublicId = s.PublicId,
                 SpecName = s.Name,
                 VersionLabel = v.VersionLabel,
                 v.IsCurrent,
                 v.Id,
                 SpecBasePath = s.BasePath,
             })
            .ToListAsync(cancellationToken);

        // Server URLs are stored on the spec version (see ApiSpecificationPublicDtos
        // mapping). Batch fetch all spec version ids so the per-row composition is
        // an O(1) dictionary lookup.
        var versionIds = flat.Select(f => f.Id).Distinct().ToList();
        var servers = await _dbContext.SpecVersions.AsNoTracking()
            .Where(v => versionIds.Contains(v.Id))
            .Select(v => new { v.Id, v.ServerUrls })
            .ToDictionaryAsync(v => v.Id, v => v.ServerUrls, cancellationToken);

        return flat.ConvertAll(f =>
        {
            var firstServer = servers.GetValueOrDefault(f.Id)?.FirstOrDefault();
            var combinedPath = CombineBasePath(firstServer ?? f.SpecBasePath, f.Path);

            return new EndpointPathDto(
                EndpointPublicId: f.PublicId,
                ProjectPublicId: f.ProjectPublicId,
                ProjectName: f.ProjectName,
                OrganizationPublicId: Guid.TryParse(f.ProjectOrgUuid, out var parsedOrg)
                    ? parsedOrg
                    : default,
                OrganizationName: f.OrgName,
                Method: f.Method,
                Path: f.Path,
                Summary: f.Summary,
                SpecPublicId: f.SpecPublicId,
                SpecName: f.SpecName,
                VersionLabel: f.VersionLabel,
                IsCurrent: f.IsCurrent,
                DeepLinkUrl: $"/api-designs/specs/{f.SpecPublicId}/version/{f.VersionLabel}/playground?path={Uri.EscapeDataString(f.Path)}",
                CombinedPath: combinedPath);
        });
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
        string method,
        string path,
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

        if (!Enum.TryParse<HttpMethodType>(method, ignoreCase: true, out var parsedMethod))
        {
            return false;
        }

        await _mediator.Send(new UpdateEndpointCommand(
            OrganizationId: organizationId,
            EndpointId: endpoint.PublicId,
            PerformedByUserId: userId,
            Method: parsedMethod,
            Path: path,
            Summary: summary,
            Description: description));

        var specVersionPublicId = await _dbContext.SpecVersions
            .Where(v => v.Id == endpoint.SpecVersionId)
            .Select(v => v.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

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

        var resolved = await ResolveSpecCreateTargetAsync(specPublicId, organizationId, cancellationToken);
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
            Summary: summary,
            Description: description,
            Tags: null,
            PerformedByUserId: userId);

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
        var resolved = await ResolveSpecCreateTargetAsync(specPublicId, organizationId, cancellationToken);
        if (resolved is null)
            return null;

        var (projectPublicId, specVersionPublicId) = resolved.Value;
        var command = new CreateSchemaCommand(
            OrganizationId: organizationId,
            ProjectPublicId: projectPublicId,
            SpecPublicId: specPublicId,
            SpecVersionPublicId: specVersionPublicId,
            Name: name,
            JsonSchema: jsonSchema,
            Description: description,
            PerformedByUserId: userId);

        var detail = await _mediator.Send(command, cancellationToken);
        return detail.Id;
    }

    private async Task<(Guid ProjectPublicId, Guid SpecVersionPublicId)?> ResolveSpecCreateTargetAsync(
        Guid specPublicId,
        long organizationId,
        CancellationToken cancellationToken)
    {
        var specId = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == specPublicId && !s.IsDeleted)
            .Select(s => (long?)s.Id)
            .FirstOrDefaultAsync(cancellationToken);
        if (specId is null) return null;

        var currentVersionId = await _dbContext.SpecVersions.AsNoTracking()
            .Where(v => v.ApiSpecificationId == specId.Value && !v.IsDeleted)
            .OrderByDescending(v => v.CreatedDate)
            .Select(v => v.Id)
            .FirstOrDefaultAsync(cancellationToken);
        if (currentVersionId == 0) return null;

        var parents = await ResolveSpecParentsAsync(specId.Value, currentVersionId, organizationId, cancellationToken);
        if (parents is null) return null;

        return (parents.Value.Item1, parents.Value.Item3);
    }

    /// <summary>
    /// Updates a schema's Name / Description / SchemaType (the last by
    /// replacing the <c>type</c> key on the entity's JSON payload). Returns
    /// false for unknown id or invalid SchemaType values.
    /// </summary>
    public async Task<bool> UpdateSchemaAsync(
        long schemaId,
        string? name,
        string? schemaType,
        string? description,
        long organizationId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var schema = await _dbContext.Schemas
            .FirstOrDefaultAsync(s => s.Id == schemaId && !s.IsDeleted, cancellationToken);

        if (schema is null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(schemaType) &&
            !Enum.TryParse<SchemaType>(schemaType, ignoreCase: true, out _))
        {
            return false;
        }

        var newJsonSchema = ApplySchemaType(schema.JsonSchema, schemaType);

        await _mediator.Send(new UpdateSchemaCommand(
            OrganizationId: organizationId,
            SchemaId: schema.PublicId,
            PerformedByUserId: userId,
            Name: name,
            Description: description,
            JsonSchema: newJsonSchema));

        var specVersionPublicId = await _dbContext.SpecVersions
            .Where(v => v.Id == schema.SpecVersionId)
            .Select(v => v.PublicId)
            .FirstOrDefaultAsync(cancellationToken);

        return true;
    }

    public async Task<bool> DeleteSchemaAsync(
        long schemaId,
        long organizationId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var sch = await _dbContext.Schemas
            .FirstOrDefaultAsync(s => s.Id == schemaId, cancellationToken);
        if (sch is null) return false;

        var result = await _mediator.Send(
            new DeleteSchemaCommand(organizationId, sch.PublicId, userId),
            cancellationToken);

        return result.IsSuccess;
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
