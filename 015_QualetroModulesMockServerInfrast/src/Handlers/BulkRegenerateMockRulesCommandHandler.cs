/*
 * Rebuilds the response templates of a project's mock rules from the API endpoints the rules were
 * made from. The handler finds the project's mock server, loads its rules that are tied to an
 * endpoint, then loads those endpoints, their responses and their specifications' schemas in
 * batched queries. It also fetches the server's smart rules once, and each rule gets a template
 * from the schema example generator. All changes are saved in one call at the end, and the result
 * reports totals and skips.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.MockServer.Application.Commands.BulkRegenerateMockRules;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class BulkRegenerateMockRulesCommandHandler
    : ICommandHandler<BulkRegenerateMockRulesCommand, BulkRegenerateMockRulesResultDto>
{
    private readonly MockServerDbContext _mockServerDbContext;
    private readonly ApiDesignDbContext _apiDesignDbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ISchemaExampleGenerator _schemaExampleGenerator;
    private readonly ISmartMockRuleProvider _smartMockRuleProvider;

    public BulkRegenerateMockRulesCommandHandler(
        MockServerDbContext mockServerDbContext,
        ApiDesignDbContext apiDesignDbContext,
        ProjectsDbContext projectsDbContext,
        ISchemaExampleGenerator schemaExampleGenerator,
        ISmartMockRuleProvider smartMockRuleProvider)
    {
        _mockServerDbContext = mockServerDbContext;
        _apiDesignDbContext = apiDesignDbContext;
        _projectsDbContext = projectsDbContext;
        _schemaExampleGenerator = schemaExampleGenerator;
        _smartMockRuleProvider = smartMockRuleProvider;
    }

    public async Task<BulkRegenerateMockRulesResultDto> Handle(BulkRegenerateMockRulesCommand request, CancellationToken cancellationToken)
    {
        // Resolves the project within the requesting organization, so a project public id from
        // another organization cannot be used.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var mockServer = await _mockServerDbContext.MockServers
            .FirstOrDefaultAsync(m =>
                m.ProjectId == projectId
                && m.OrganizationId == request.OrganizationId
                && !m.IsDeleted,
                cancellationToken);
        if (mockServer == null)
        {
            throw new NotFoundException("Mock server not found. Please create a mock server first.", "MOCK_SERVER_NOT_FOUND");
        }

        // Only rules with a source endpoint can be rebuilt, so hand-written rules are left
        // untouched and are not counted.
        var rules = await _mockServerDbContext.MockRules
            .Where(r => r.MockServerId == mockServer.Id && r.SourceEndpointId != null && !r.IsDeleted)
            .ToListAsync(cancellationToken);

        // Returning here avoids the endpoint, schema and smart-rule queries when there is nothing
        // to do.
        if (rules.Count == 0)
        {
            return new BulkRegenerateMockRulesResultDto(TotalRegenerable: 0, RulesRegenerated: 0, RulesSkipped: 0);
        }

        var endpointIds = rules
            .Select(r => r.SourceEndpointId!.Value)
            .Distinct()
            .ToList();

        // The filtered Include loads only non-deleted responses, so a deleted response can never
        // be chosen as the template source below.
        var endpoints = await _apiDesignDbContext.Endpoints
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
            .Where(e => endpointIds.Contains(e.Id) && !e.IsDeleted)
            .ToListAsync(cancellationToken);

        var endpointById = endpoints.ToDictionary(e => e.Id);
        var specIds = endpoints.Select(e => e.ApiSpecificationId).Distinct().ToList();

        var schemaEntities = await _apiDesignDbContext.Schemas
            .Where(s => specIds.Contains(s.ApiSpecificationId) && !s.IsDeleted)
            .Select(s => new { s.ApiSpecificationId, s.Id, s.Name, s.RefPath, s.JsonSchema })
            .ToListAsync(cancellationToken);

        // Each specification's schema JSON is indexed under up to three keys: its RefPath, a
        // components path built from its Name, and an id key. This lets the generator resolve a
        // reference written in any of these forms. A later schema with the same key overwrites an
        // earlier one.
        var schemasBySpec = new Dictionary<long, Dictionary<string, string>>();
        foreach (var s in schemaEntities)
        {
            if (!schemasBySpec.TryGetValue(s.ApiSpecificationId, out var map))
            {
                map = new Dictionary<string, string>();
                schemasBySpec[s.ApiSpecificationId] = map;
            }
            if (!string.IsNullOrEmpty(s.RefPath)) map[s.RefPath] = s.JsonSchema;
            if (!string.IsNullOrEmpty(s.Name)) map[$"#/components/schemas/{s.Name}"] = s.JsonSchema;
            map[$"__id__{s.Id}"] = s.JsonSchema;
        }

        // Smart rules are fetched once for the server and shared by every rule in the loop.
        var smartRules = await _smartMockRuleProvider.GetRulesForMockServerAsync(
            mockServer.Id,
            mockServer.OrganizationId,
            mockServer.BuiltInMatchingEnabled,
            cancellationToken);

        int updated = 0, missingSource = 0;
        var emptySchemas = new Dictionary<string, string>();

        foreach (var rule in rules)
        {
            // A rule whose endpoint was deleted or no longer exists is counted as skipped and
            // keeps its current template.
            if (!endpointById.TryGetValue(rule.SourceEndpointId!.Value, out var ep))
            {
                missingSource++;
                continue;
            }

            // Picks the most representative response: 200 ranks 0, 201 ranks 1, 204 ranks 2, any
            // other 2xx ranks 3, and other codes rank by their own value. So with responses 404
            // and 202, 202 (rank 3) wins over 404. If there are no responses, the result is null.
            var response = ep.Responses
                .OrderBy(r => r.StatusCode switch
                {
                    200 => 0,
                    201 => 1,
                    204 => 2,
                    _ => (r.StatusCode >= 200 && r.StatusCode < 300) ? 3 : r.StatusCode
                })
                .FirstOrDefault();

            // Endpoints whose specification has no schemas share one empty map.
            var schemas = schemasBySpec.TryGetValue(ep.ApiSpecificationId, out var s) ? s : emptySchemas;
            var newTemplate = _schemaExampleGenerator.GenerateDynamicTemplate(
                response?.SchemaJson,
                response?.SchemaId,
                schemas,
                smartRules);

            // Keeps the status code, content type and headers and replaces only the body template,
            // even when the new template is null.
            rule.UpdateResponse(rule.ResponseStatusCode, rule.ResponseContentType, rule.ResponseHeaders, newTemplate);
            // Dynamic mode is switched on only when a template was produced; a null template
            // leaves the existing dynamic settings as they were.
            if (newTemplate != null)
                rule.UpdateDynamicSettings(true, rule.ConditionalResponsesJson, rule.ErrorSimulation, rule.ErrorSimulationProbability);
            rule.SetModified(request.ModifierUserId);
            updated++;
        }

        if (updated > 0)
        {
            await _mockServerDbContext.SaveChangesAsync(cancellationToken);
        }

        // RulesRegenerated plus RulesSkipped always equals TotalRegenerable.
        return new BulkRegenerateMockRulesResultDto(
            TotalRegenerable: rules.Count,
            RulesRegenerated: updated,
            RulesSkipped: missingSource);
    }
}
