namespace Qualetro.Modules.Billing.Domain.ValueObjects;

/// <summary>
/// Static mapping of feature IDs to credit costs with override support.
/// </summary>
public static class FeatureCreditCost
{
    // test-call must remain 0.
    private static readonly Dictionary<string, int> DefaultCosts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["description-improvement-endpoint"] = 1,
        ["description-improvement-schema"] = 1,
        ["description-improvement-property"] = 1,
        ["description-improvement"] = 1, // legacy ID
        ["example-generation-single"] = 1,
        ["example-generation-bulk"] = 2,
        ["example-generation"] = 1, // legacy ID
        ["analyze-spec"] = 1,
        ["translation"] = 1,
        ["spec-generation"] = 10,
        ["test-generation"] = 2,
        ["mock-response-generation"] = 1,
        ["code-example-generation"] = 1,
        ["conversational-chat-turn"] = 1,
        ["test-call"] = 0
    };

    /// <summary>
    /// Gets the credit cost for a feature ID, optionally using resource-specific overrides.
    /// </summary>
    /// <param name="featureId">The feature ID (e.g., "spec-generation")</param>
    /// <param name="overrides">Optional dictionary of featureId -> credit cost overrides for this request</param>
    /// <returns>The credit cost for the feature</returns>
    public static int GetCost(string featureId, IReadOnlyDictionary<string, int>? overrides = null)
    {
        // Check overrides first
        if (overrides != null && overrides.TryGetValue(featureId, out var overrideCost))
        {
            // The override value is returned as given, so a request can set any cost, including
            // zero or a change to test-call.
            return overrideCost;
        }

        // Fall back to default cost
        if (DefaultCosts.TryGetValue(featureId, out var defaultCost))
        {
            // An exact match, ignoring case, is checked before prefix matching so that listed IDs
            // never resolve to a shorter key.
            return defaultCost;
        }

        // Handle prefixed feature IDs (e.g., "spec-generation-v2" -> find "spec-generation")
        foreach (var (prefix, cost) in DefaultCosts)
        {
            // The first entry in enumeration order whose key is a prefix wins, so an ID such as
            // "description-improvement-endpoint-v2" matches both "description-improvement" and
            // "description-improvement-endpoint", and which one is picked depends on that order.
            if (featureId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // For example, "spec-generation-v2" costs 10 and "test-call-extra" costs 0.
                return cost;
            }
        }

        // Unknown feature - default to 1 credit
        return 1;
    }

    /// <summary>
    /// Gets all default feature costs (for UI display).
    /// </summary>
    public static IReadOnlyDictionary<string, int> GetDefaultCosts() => DefaultCosts;
}
