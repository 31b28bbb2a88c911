/*
 * Defines the category strings that preferences and defaults use, and the All list that IsValid
 * checks them against. GetCategory maps a dotted lifecycle event type to a category using the text
 * before its first dot.
 */
namespace Qualetro.Modules.Notifications.Domain.Enums;

/// <summary>
/// User-facing notification categories for preferences
/// </summary>
public static class NotificationCategory
{
    public const string ApiDesign = "api_design";
    public const string Testing = "testing";
    public const string Project = "project";
    public const string MockServer = "mock_server";
    public const string StyleGuide = "style_guide";
    public const string Team = "team";
    public const string Portal = "portal";
    public const string Monitoring = "monitoring";
    public const string Security = "security";
    public const string Billing = "billing";
    public const string Deprecation = "deprecation";

    /// <summary>
    /// Holds all eleven constants, and IsValid relies on it, so a new constant must be added here
    /// too.
    /// </summary>
    public static readonly string[] All =
    [
        ApiDesign,
        Testing,
        Project,
        MockServer,
        StyleGuide,
        Team,
        Portal,
        Monitoring,
        Security,
        Billing,
        Deprecation
    ];

    public static string GetCategory(string lifecycleEventType)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(lifecycleEventType);

        // Only the first dot counts: "merge_request.review_requested" gives the prefix
        // "merge_request", which maps to ApiDesign. Input with no dot throws. ".x" gives an empty
        // prefix and falls through to the unknown-namespace throw.
        var dotIndex = lifecycleEventType.IndexOf('.');
        if (dotIndex < 0)
            throw new ArgumentException($"Invalid lifecycle event type format: {lifecycleEventType}");

        var prefix = lifecycleEventType[..dotIndex];

        // The prefix comparison is case-sensitive. Arms using constants match their values, so
        // "mock_server.down" maps to MockServer. "dependency" and "architecture" also fall under
        // ApiDesign.
        return prefix switch
        {
            "endpoint" or "spec" or "version" or "schema" or "merge_request" => ApiDesign,
            "test_run" or "schema_drift" => Testing,
            Project => Project,
            MockServer => MockServer,
            StyleGuide or "governance" => StyleGuide,
            Team => Team,
            Portal or "snapshot" => Portal,
            "monitor" or "gateway" => Monitoring,
            Security => Security,
            "dependency" or "architecture" => ApiDesign,
            Deprecation => Deprecation,
            Billing => Billing,
            _ => throw new ArgumentException($"Unknown event namespace: {prefix}")
        };
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, and it matches only whole category strings.
    /// </summary>
    public static bool IsValid(string category) => All.Contains(category);
}
