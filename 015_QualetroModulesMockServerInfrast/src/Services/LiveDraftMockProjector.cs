using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Composes a mock rule's response body from its source endpoint's response projection: the
/// schema-driven template (Smart Mock rules applied) or the response example, in the order the
/// server's effective <see cref="DefaultMockType"/> gives. A rule without a source endpoint, or
/// an endpoint with neither schema nor example, has no projection (null).
/// </summary>
public sealed class LiveDraftMockProjector : ILiveDraftMockProjector
{
    private readonly IApiDesignModule _apiDesign;
    private readonly ISchemaExampleGenerator _schemaExampleGenerator;
    private readonly ISmartMockRuleProvider _smartMockRuleProvider;

    public LiveDraftMockProjector(
        IApiDesignModule apiDesign,
        ISchemaExampleGenerator schemaExampleGenerator,
        ISmartMockRuleProvider smartMockRuleProvider)
    {
        _apiDesign = apiDesign;
        _schemaExampleGenerator = schemaExampleGenerator;
        _smartMockRuleProvider = smartMockRuleProvider;
    }

    /// <summary>
    /// Projects from the endpoint's draft response projection.
    /// </summary>
    public async Task<LiveDraftProjection?> ProjectAsync(
        MockRule rule,
        Domain.Entities.MockServer mockServer,
        OrgMockServerDefaults? orgDefaults,
        CancellationToken cancellationToken = default)
    {
        if (!rule.SourceEndpointId.HasValue)
            return null;

        var projection = await _apiDesign.GetDraftResponseProjectionForEndpointAsync(
            rule.SourceEndpointId.Value, cancellationToken);
        return await ComposeAsync(projection, mockServer, orgDefaults, cancellationToken);
    }

    /// <summary>
    /// Projects from the endpoint's response projection rather than the draft. With a prefetched
    /// map, an endpoint missing from it gives null without a lookup.
    /// </summary>
    public async Task<LiveDraftProjection?> MaterializeFrozenAsync(
        MockRule rule,
        Domain.Entities.MockServer mockServer,
        OrgMockServerDefaults? orgDefaults,
        IReadOnlyDictionary<long, DraftResponseProjectionDto>? prefetchedProjections = null,
        CancellationToken cancellationToken = default)
    {
        if (!rule.SourceEndpointId.HasValue)
            return null;

        var endpointId = rule.SourceEndpointId.Value;
        DraftResponseProjectionDto? projection = null;
        if (prefetchedProjections is null || !prefetchedProjections.TryGetValue(endpointId, out projection))
        {
            // Prefetched maps only hold endpoints that have a projection; without a map the
            // endpoint is looked up alone.
            if (prefetchedProjections is not null)
                return null;
            projection = await _apiDesign.GetResponseProjectionForEndpointAsync(endpointId, cancellationToken);
        }

        return await ComposeAsync(projection, mockServer, orgDefaults, cancellationToken);
    }

    private async Task<LiveDraftProjection?> ComposeAsync(
        DraftResponseProjectionDto? projection,
        Domain.Entities.MockServer mockServer,
        OrgMockServerDefaults? orgDefaults,
        CancellationToken cancellationToken)
    {
        if (projection is null)
            return null;

        // Without org defaults, the defaults created for the server's organization decide the
        // effective mock type and built-in matching.
        var defaults = orgDefaults ?? OrgMockServerDefaults.CreateDefault(mockServer.OrganizationId);
        var hasSchema = !string.IsNullOrWhiteSpace(projection.ResponseSchemaJson);
        var hasExample = !string.IsNullOrWhiteSpace(projection.ResponseExample);

        // The example wins when there is no schema, or when the effective type is
        // ResponseExampleFirst. With both present and any other type, the schema template is used.
        if (hasExample && (!hasSchema
            || mockServer.GetEffectiveDefaultMockType(defaults) == DefaultMockType.ResponseExampleFirst))
        {
            return new LiveDraftProjection(projection.ResponseExample!, IsTemplate(projection.ResponseExample!));
        }

        // This is reached without a schema only when there is no example either.
        if (!hasSchema)
            return null;

        var rules = await _smartMockRuleProvider.GetRulesForMockServerAsync(
            mockServer.Id,
            mockServer.OrganizationId,
            mockServer.GetEffectiveBuiltInMatchingEnabled(defaults),
            cancellationToken);

        // Null schema entries are dropped so the generator's lookup holds no null values.
        var lookup = projection.SchemaLookup
            .Where(kv => kv.Value is not null)
            .ToDictionary(kv => kv.Key, kv => kv.Value!);

        var body = _schemaExampleGenerator.GenerateDynamicTemplate(
            projection.ResponseSchemaJson!, projection.ResponseSchemaId, lookup, rules);
        return new LiveDraftProjection(body, IsTemplate(body));
    }

    /// <summary>
    /// Any literal "{{" marks the body dynamic, so it is rendered per request. A body without one
    /// is served as is.
    /// </summary>
    private static bool IsTemplate(string body) => body.Contains("{{", StringComparison.Ordinal);
}
