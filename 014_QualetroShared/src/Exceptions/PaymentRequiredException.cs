namespace Qualetro.Shared.Exceptions;

/// <summary>
/// Exception thrown when a user's usage exceeds their subscription plan limits.
/// Maps to HTTP 402 Payment Required.
/// </summary>
public class PaymentRequiredException : QualetroException
{
    /// <summary>
    /// Every constructor and factory here reports 402. The factories add the LIMIT_EXCEEDED or
    /// FEATURE_NOT_AVAILABLE codes.
    /// </summary>
    private const int DefaultStatusCode = 402;
    private const string DefaultCode = "PAYMENT_REQUIRED";

    /// <summary>
    /// Creates a new payment required exception with a message.
    /// </summary>
    /// <param name="message">The error message describing the limit that was exceeded.</param>
    public PaymentRequiredException(string message)
        : base(message, DefaultCode, DefaultStatusCode)
    {
    }

    /// <summary>
    /// Creates a new payment required exception with a message and custom code.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="code">The error code.</param>
    public PaymentRequiredException(string message, string code)
        : base(message, code, DefaultStatusCode)
    {
    }

    /// <summary>
    /// Creates a new payment required exception with details about the limit.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="code">The error code.</param>
    /// <param name="extensions">The error extensions containing usage and plan information.</param>
    public PaymentRequiredException(string message, string code, IDictionary<string, object> extensions)
        : base(message, code, DefaultStatusCode, extensions)
    {
    }

    /// <summary>
    /// Creates a payment required exception for exceeding a usage limit.
    /// </summary>
    /// <param name="limitType">The type of limit exceeded (e.g., "ApiCalls", "Members", "StorageGB").</param>
    /// <param name="currentUsage">The current usage amount.</param>
    /// <param name="maxAllowed">The maximum allowed by the plan.</param>
    /// <param name="requiredTier">The minimum tier required to exceed this limit.</param>
    /// <returns>A configured PaymentRequiredException.</returns>
    public static PaymentRequiredException ForLimit(
        string limitType,
        int currentUsage,
        int maxAllowed,
        string requiredTier)
    {
        // The numbers are also kept as extension entries, so clients can read them without parsing
        // the message. "upgradeRequired" is always true for both factories.
        var extensions = new Dictionary<string, object>
        {
            ["limitType"] = limitType,
            ["currentUsage"] = currentUsage,
            ["maxAllowed"] = maxAllowed,
            ["requiredTier"] = requiredTier,
            ["upgradeRequired"] = true
        };

        // For example, 120 used, 100 allowed, "ApiCalls" and tier "Pro" give "Usage limit reached:
        // 120/100 for 'ApiCalls'. Upgrade to Pro for higher limits."
        return new PaymentRequiredException(
            $"Usage limit reached: {currentUsage}/{maxAllowed} for '{limitType}'. Upgrade to {requiredTier} for higher limits.",
            "LIMIT_EXCEEDED",
            extensions);
    }

    /// <summary>
    /// Creates a payment required exception for a feature not available on the current plan.
    /// </summary>
    /// <param name="featureFlag">The feature flag name (e.g., "HasAIAnalysis").</param>
    /// <param name="requiredTier">The minimum tier required.</param>
    /// <returns>A configured PaymentRequiredException.</returns>
    public static PaymentRequiredException ForFeature(string featureFlag, string requiredTier)
    {
        // The feature factory carries no usage numbers, only the flag name and the required tier.
        var extensions = new Dictionary<string, object>
        {
            ["featureFlag"] = featureFlag,
            ["requiredTier"] = requiredTier,
            ["upgradeRequired"] = true
        };

        return new PaymentRequiredException(
            $"Feature '{featureFlag}' requires the {requiredTier} plan or higher.",
            "FEATURE_NOT_AVAILABLE",
            extensions);
    }
}
