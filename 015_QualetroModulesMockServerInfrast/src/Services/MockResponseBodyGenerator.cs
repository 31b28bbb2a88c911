/*
 * Builds a mock response template for one stored API endpoint. GenerateForEndpointAsync loads the
 * endpoint and its non-deleted responses, then picks one response by status priority. It loads the
 * specification's main-branch schemas into a lookup used to resolve references, fetches the mock
 * server's matching rules, and passes everything to the schema example generator.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.MockServer.Domain.Entities;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

public class MockResponseBodyGenerator : IMockResponseBodyGenerator
{
    private readonly ApiDesignDbContext _apiDesignDbContext;
    private readonly ISchemaExampleGenerator _schemaExampleGenerator;
    private readonly ISmartMockRuleProvider _smartMockRuleProvider;

    public MockResponseBodyGenerator(
        ApiDesignDbContext apiDesignDbContext,
        ISchemaExampleGenerator schemaExampleGenerator,
        ISmartMockRuleProvider smartMockRuleProvider)
    {
        _apiDesignDbContext = apiDesignDbContext;
        _schemaExampleGenerator = schemaExampleGenerator;
        _smartMockRuleProvider = smartMockRuleProvider;
    }

    /// <summary>
    /// Only the mock server's Id, OrganizationId and BuiltInMatchingEnabled are read, and only to
    /// load matching rules.
    /// </summary>
    public async Task<string> GenerateForEndpointAsync(
        long endpointId,
        Domain.Entities.MockServer mockServer,
        CancellationToken cancellationToken = default)
    {
        // A missing endpoint and a soft-deleted endpoint both raise the same NotFoundException,
        // with code SOURCE_ENDPOINT_NOT_FOUND.
        var endpoint = await _apiDesignDbContext.Endpoints
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
            .FirstOrDefaultAsync(e => e.Id == endpointId && !e.IsDeleted, cancellationToken)
                ?? throw new Shared.Exceptions.NotFoundException(
                    "Source endpoint no longer exists. The API specification may have been modified.",
                    "SOURCE_ENDPOINT_NOT_FOUND");

        // Select the highest-priority response: 200 > 201 > 204 > other 2xx > others by status code.
        var response = endpoint.Responses
            .OrderBy(r => r.StatusCode switch
            {
                200 => 0,
                201 => 1,
                204 => 2,
                var s when s >= 200 && s < 300 => 3,
                _ => r.StatusCode
            })
            .FirstOrDefault();

        // The chosen response is null when the endpoint has no live responses, and the generator
        // then gets null schema JSON and a null id. For example, with responses 404 and 202, the
        // 202 gets key 3 and the 404 gets key 404, so 202 is chosen.
        var specId = endpoint.ApiSpecificationId;

        // Load all main-branch schemas from the API spec for ref resolution
        var schemas = await _apiDesignDbContext.Schemas
            .Where(s => s.ApiSpecificationId == specId
                     && !s.IsDeleted
                     && s.BranchId == null)
            .Select(s => new { s.Id, s.Name, s.RefPath, s.JsonSchema })
            .ToListAsync(cancellationToken);

        // Build a dictionary keyed by RefPath, component name and id
        var allSchemasDict = new Dictionary<string, string?>();
        // A later schema with the same RefPath or name overwrites an earlier one's entry.
        foreach (var s in schemas)
        {
            if (!string.IsNullOrEmpty(s.RefPath))
                allSchemasDict[s.RefPath] = s.JsonSchema;
            if (!string.IsNullOrEmpty(s.Name))
                allSchemasDict["#/components/schemas/" + s.Name] = s.JsonSchema;
            // The id key is always added, so schema 42 can be found as "__id__42" even when it has
            // no name or RefPath.
            allSchemasDict["__id__" + s.Id] = s.JsonSchema;
        }

        // Load SmartMock matching rules
        var matchingRules = await _smartMockRuleProvider.GetRulesForMockServerAsync(
            mockServer.Id, mockServer.OrganizationId,
            mockServer.BuiltInMatchingEnabled, cancellationToken);

        // Generate a dynamic response template
        return _schemaExampleGenerator.GenerateDynamicTemplate(
            response?.SchemaJson,
            response?.SchemaId,
            allSchemasDict,
            matchingRules);
    }
}
