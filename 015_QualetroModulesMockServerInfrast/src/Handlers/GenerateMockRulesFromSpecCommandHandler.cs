/*
 * Turns the endpoints of one API specification into mock rules on a project's existing mock
 * server. Handle resolves the project, the spec, its schemas, the mock server and an optional spec
 * version, and then walks the endpoints in path and method order. For each endpoint it does not
 * skip, it calls CreateRuleFromEndpoint, which picks one response, takes its example or a body
 * generated from its schema, and names the rule through GenerateRuleName. Three database contexts
 * are read, but only the mock server context is written, with one save after all rules are built.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.MockServer.Application.Commands.GenerateMockRulesFromSpec;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Handles the GenerateMockRulesFromSpecCommand - creating mock rules from API spec endpoints.
/// </summary>
public class GenerateMockRulesFromSpecCommandHandler(
    MockServerDbContext mockServerDbContext,
    ApiDesignDbContext apiDesignDbContext,
    ProjectsDbContext projectsDbContext,
    ISchemaExampleGenerator schemaExampleGenerator,
    ISmartMockRuleProvider smartMockRuleProvider)
    : ICommandHandler<GenerateMockRulesFromSpecCommand, GenerateMockRulesResultDto>
{
    /// <summary>
    /// Of the three contexts, only this one receives new rules; the API design and project contexts
    /// are only queried.
    /// </summary>
    private readonly MockServerDbContext _mockServerDbContext = mockServerDbContext;
    private readonly ApiDesignDbContext _apiDesignDbContext = apiDesignDbContext;
    private readonly ProjectsDbContext _projectsDbContext = projectsDbContext;
    private readonly ISchemaExampleGenerator _schemaExampleGenerator = schemaExampleGenerator;
    private readonly ISmartMockRuleProvider _smartMockRuleProvider = smartMockRuleProvider;

    /// <summary>
    /// Throws NotFoundException when the spec or the mock server cannot be found, before any rule
    /// is added. Because nothing is saved until the loop ends, a failure or cancellation part way
    /// through leaves no new rules stored.
    /// </summary>
    public async Task<GenerateMockRulesResultDto> Handle(GenerateMockRulesFromSpecCommand request, CancellationToken cancellationToken)
    {
        // Resolve project
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // Get the API specification
        var spec = await _apiDesignDbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => new { s.Id, s.Name })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Load schemas for $ref resolution
        var schemas = await _apiDesignDbContext.Schemas
            .Where(s => s.ApiSpecificationId == spec.Id && !s.IsDeleted && s.BranchId == null)
            .Select(s => new { s.Id, s.Name, s.RefPath, s.JsonSchema })
            .ToListAsync(cancellationToken);

        // Each schema is stored under up to three keys, so the example generator can resolve a
        // reference by its RefPath, by the components path built from its name, or by its id. For
        // example, a schema named Pet with id 7 is reachable as "#/components/schemas/Pet" and
        // "__id__7". A later schema with the same key overwrites an earlier one.
        var schemaLookup = new Dictionary<string, string>();
        foreach (var schema in schemas)
        {
            if (!string.IsNullOrEmpty(schema.RefPath))
                schemaLookup[schema.RefPath] = schema.JsonSchema;
            if (!string.IsNullOrEmpty(schema.Name))
                schemaLookup[$"#/components/schemas/{schema.Name}"] = schema.JsonSchema;
            schemaLookup[$"__id__{schema.Id}"] = schema.JsonSchema;
        }

        // Get the mock server
        var mockServer = await _mockServerDbContext.MockServers
            .FirstOrDefaultAsync(m => m.ProjectId == projectId && m.OrganizationId == request.OrganizationId && !m.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Mock server not found. Please create a mock server first.", "MOCK_SERVER_NOT_FOUND");

        // Build the endpoints query, optionally narrowed to the requested version
        var endpointsQuery = _apiDesignDbContext.Endpoints
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
            .Where(e => e.ApiSpecificationId == spec.Id && !e.IsDeleted && e.BranchId == null);

        // Stays null when no version was requested or the public id matched no live version of
        // this spec. In that case no version filter is applied to the endpoints or to the skip
        // check, and no error is raised.
        long? resolvedVersionId = null;
        if (request.VersionPublicId.HasValue)
        {
            var version = await _apiDesignDbContext.SpecVersions
                .Where(v => v.PublicId == request.VersionPublicId.Value && v.ApiSpecificationId == spec.Id && !v.IsDeleted)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken);

            if (version != null)
            {
                resolvedVersionId = version.Id;
                // Endpoints with no version count as shared, so they are kept alongside those of
                // the chosen version.
                endpointsQuery = endpointsQuery.Where(e => e.SpecVersionId == version.Id || e.SpecVersionId == null);
            }
        }

        var existingEndpointIds = new HashSet<long>();
        // When a version was resolved, only rules generated from that same version mark an
        // endpoint as done, so rules built from another version do not cause a skip.
        if (request.SkipExisting)
        {
            // Get endpoint IDs that already have rules in this mock server
            var rulesQuery = _mockServerDbContext.MockRules
                .Where(r => r.MockServerId == mockServer.Id && r.SourceEndpointId != null && !r.IsDeleted);

            if (resolvedVersionId.HasValue)
            {
                rulesQuery = rulesQuery.Where(r => r.SourceSpecVersionId == resolvedVersionId.Value);
            }

            var existingEndpointIdsList = await rulesQuery
                .Select(r => r.SourceEndpointId!.Value)
                .ToListAsync(cancellationToken);

            // Several rules for the same endpoint collapse into one entry here.
            existingEndpointIds = existingEndpointIdsList.ToHashSet();
        }

        // Get endpoints
        var endpoints = await endpointsQuery
            .OrderBy(e => e.Path)
            .ThenBy(e => e.Method)
            .ToListAsync(cancellationToken);

        // Load org-level defaults for smart matching rule resolution
        var orgDefaults = await _mockServerDbContext.OrgMockServerDefaults
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken)
            ?? OrgMockServerDefaults.CreateDefault(request.OrganizationId);

        // Load all enabled smart matching rules (once, reused for all endpoints)
        var customSmartRules = await _smartMockRuleProvider.GetRulesForMockServerAsync(
            mockServer.Id, request.OrganizationId,
            mockServer.GetEffectiveBuiltInMatchingEnabled(orgDefaults), cancellationToken);

        var generatedRules = new List<GeneratedRuleSummaryDto>();
        var skippedCount = 0;

        // Get the current max priority to increment
        var maxPriority = await _mockServerDbContext.MockRules
            .Where(r => r.MockServerId == mockServer.Id && !r.IsDeleted)
            .MaxAsync(r => (int?)r.Priority, cancellationToken) ?? 0;

        // New rules are placed above every existing rule. For example, if the highest existing
        // priority is 40, the rules get 50, 51, 52 and so on. With no rules at all, the max is
        // null, falls back to 0, and numbering starts at 10.
        var priority = maxPriority + 10; // Start 10 higher to leave room

        foreach (var endpoint in endpoints)
        {
            // Skip if endpoint already has a rule
            if (existingEndpointIds.Contains(endpoint.Id))
            {
                // Skipped endpoints do not consume a priority number, so created rules stay
                // consecutive.
                skippedCount++;
                continue;
            }

            // Create the mock rule
            var rule = CreateRuleFromEndpoint(mockServer.Id, endpoint, priority, request.CreatorUserId, schemaLookup, customSmartRules, resolvedVersionId);
            // Only tracked here; the insert happens at the single save after the loop.
            _mockServerDbContext.MockRules.Add(rule);

            generatedRules.Add(new GeneratedRuleSummaryDto(
                rule.PublicId,
                rule.Name,
                rule.PathPattern,
                rule.Method?.ToString().ToLowerInvariant(),
                rule.ResponseStatusCode));

            priority += 1; // Increment for next rule
        }

        // Writes every new rule together.
        await _mockServerDbContext.SaveChangesAsync(cancellationToken);

        // TotalEndpoints counts skipped endpoints as well, so RulesCreated plus RulesSkipped
        // equals it.
        return new GenerateMockRulesResultDto(
            TotalEndpoints: endpoints.Count,
            RulesCreated: generatedRules.Count,
            RulesSkipped: skippedCount,
            CreatedRules: generatedRules);
    }

    /// <summary>
    /// Builds one unsaved rule for an endpoint, using the schema lookup and smart rules that Handle
    /// loads once for all endpoints.
    /// </summary>
    private MockRule CreateRuleFromEndpoint(
        long mockServerId,
        Endpoint endpoint,
        int priority,
        long creatorUserId,
        IReadOnlyDictionary<string, string> schemaLookup,
        IReadOnlyList<Qualetro.Modules.MockServer.Domain.Models.SmartMockMatchingRule> customRules,
        long? sourceSpecVersionId)
    {
        // Pick the preferred response: 200, 201, 204, other 2xx, then lowest status code
        var response = endpoint.Responses
            .OrderBy(r => r.StatusCode switch
            {
                200 => 0,
                201 => 1,
                204 => 2,
                _ when r.StatusCode >= 200 && r.StatusCode < 300 => 3,
                _ => r.StatusCode
            })
            .FirstOrDefault();

        // The ordering gives 200, 201 and 204 the keys 0, 1 and 2, and every other 2xx the key 3.
        // Any other status sorts by its own code, which puts it after all 2xx responses. For
        // example, responses 404, 202 and 500 get the keys 404, 3 and 500, so 202 is picked. If
        // the endpoint has no responses, the rule defaults to 200 and JSON.
        var statusCode = response?.StatusCode ?? 200;
        var contentType = response?.ContentType ?? "application/json";

        // An example that is empty or only whitespace counts as missing, so the body is generated
        // from the schema instead.
        var hasExample = !string.IsNullOrWhiteSpace(response?.Example);
        var responseBody = hasExample
            ? response!.Example
            : _schemaExampleGenerator.GenerateDynamicTemplate(response?.SchemaJson, response?.SchemaId, schemaLookup, customRules);

        // Generate a descriptive name
        var ruleName = GenerateRuleName(endpoint);

        var rule = MockRule.Create(
            mockServerId: mockServerId,
            name: ruleName,
            pathPattern: endpoint.Path,
            method: ConvertHttpMethod(endpoint.Method),
            responseStatusCode: statusCode,
            responseContentType: contentType,
            responseBody: responseBody!,
            description: endpoint.Summary ?? endpoint.Description,
            priority: priority);

        // Mark the rule as dynamic when its body was generated from a schema
        if (!hasExample && responseBody != null)
        {
            // Only bodies generated from a schema are flagged as dynamic; literal examples stay
            // static.
            rule.UpdateDynamicSettings(true);
        }

        // Link to the source endpoint for spec version tracking
        rule.SetSourceEndpoint(endpoint.Id);
        // Receives null when no version was resolved.
        rule.SetSourceSpecVersion(sourceSpecVersionId);

        // Records the requesting user as the rule's creator.
        rule.SetCreated(creatorUserId);

        return rule;
    }

    /// <summary>
    /// A summary longer than 100 characters is cut to its first 100, so a 150-character summary
    /// yields 100 characters. The operation id and the path are used as they are, without
    /// shortening.
    /// </summary>
    private static string GenerateRuleName(Endpoint endpoint)
    {
        // Use summary if available, otherwise operation id, otherwise path
        if (!string.IsNullOrWhiteSpace(endpoint.Summary))
        {
            return endpoint.Summary.Length > 100
                ? endpoint.Summary.Substring(0, 100)
                : endpoint.Summary;
        }

        if (!string.IsNullOrWhiteSpace(endpoint.OperationId))
        {
            return endpoint.OperationId;
        }

        // Fallback: use the path
        return endpoint.Path;
    }

    /// <summary>
    /// Converts by underlying numeric value between two enums that share a name, so each member
    /// must have the same number in both; otherwise a rule would receive a different method.
    /// </summary>
    private static Qualetro.Modules.MockServer.Domain.Enums.HttpMethodType ConvertHttpMethod(HttpMethodType method)
    {
        return (Qualetro.Modules.MockServer.Domain.Enums.HttpMethodType)method;
    }
}
