/*
 * Holds the string keys under which plan limits are stored and turns each key into the matching
 * maximum on a PlanLimits value. A caller passes one of these constants to GetMaxForType, which
 * reads the corresponding property and returns it. The constants and the switch arms must stay
 * paired, because a key without an arm throws instead of returning a limit.
 */
using Qualetro.Modules.Billing.Domain.ValueObjects;

namespace Qualetro.Modules.Billing.Domain.Constants;

/// <summary>
/// Constants for plan limit types used in subscription enforcement.
/// Maps the stored string value to the corresponding PlanLimits property.
/// </summary>
public static class LimitType
{
    /// <summary>
    /// Values are lowercase snake_case, and the switch below compares them exactly and
    /// case-sensitively, so a stored "Projects" or "projects " would not match any arm.
    /// </summary>
    public const string Projects = "projects";
    public const string SpecsPerProject = "specs_per_project";
    public const string EndpointsPerSpec = "endpoints_per_spec";
    public const string TestSuites = "test_suites";
    public const string TestRunsPerMonth = "test_runs_per_month";
    public const string Monitors = "monitors";
    public const string GatewayConnections = "gateway_connections";
    public const string Users = "users";
    /// <summary>
    /// Unlike most keys, this one carries no period in its text, yet it maps to the per-month
    /// property MaxAiCreditsPerMonth.
    /// </summary>
    public const string AiCredits = "ai_credits";
    public const string Webhooks = "webhooks";
    public const string CustomDomains = "custom_domains";
    public const string CustomPages = "custom_pages";
    public const string Teams = "teams";
    public const string ScanProfiles = "scan_profiles";
    public const string FixturesPerOwner = "fixtures_per_owner";
    public const string DependenciesPerProject = "dependencies_per_project";
    public const string ChatSessionsPerUser = "chat_sessions_per_user";
    public const string ChatMessagesPerDay = "chat_messages_per_day";
    public const string TestGenRunsPerDay = "test_gen_runs_per_day";
    public const string TestCasesPerRun = "test_cases_per_run";
    /// <summary>
    /// A new constant added here also needs an arm in GetMaxForType, otherwise lookups for it reach
    /// the discard arm and throw.
    /// </summary>
    public const string MockRequestsPerMonth = "mock_requests_per_month";

    /// <summary>
    /// Gets the maximum allowed value for a given limit type from a PlanLimits instance.
    /// </summary>
    /// <param name="limits">The plan limits to read from.</param>
    /// <param name="limitType">The limit type constant (e.g. LimitType.Projects).</param>
    /// <returns>The numeric limit.</returns>
    public static int GetMaxForType(PlanLimits limits, string limitType)
    {
        // Each of the 21 constants has exactly one arm; any other string, including null or a
        // different casing, falls to the discard arm and raises ArgumentOutOfRangeException
        // carrying the unrecognised value.
        return limitType switch
        {
            Projects => limits.MaxProjects,
            SpecsPerProject => limits.MaxSpecsPerProject,
            EndpointsPerSpec => limits.MaxEndpointsPerSpec,
            TestSuites => limits.MaxTestSuites,
            TestRunsPerMonth => limits.MaxTestRunsPerMonth,
            Monitors => limits.MaxMonitors,
            GatewayConnections => limits.MaxGatewayConnections,
            Users => limits.MaxUsers,
            AiCredits => limits.MaxAiCreditsPerMonth,
            Webhooks => limits.MaxWebhooks,
            CustomDomains => limits.MaxCustomDomains,
            CustomPages => limits.MaxCustomPages,
            Teams => limits.MaxTeams,
            ScanProfiles => limits.MaxScanProfiles,
            FixturesPerOwner => limits.MaxFixturesPerOwner,
            DependenciesPerProject => limits.MaxDependenciesPerProject,
            ChatSessionsPerUser => limits.MaxChatSessionsPerUser,
            ChatMessagesPerDay => limits.MaxChatMessagesPerDay,
            TestGenRunsPerDay => limits.MaxTestGenRunsPerDay,
            TestCasesPerRun => limits.MaxTestCasesPerRun,
            MockRequestsPerMonth => limits.MaxMockRequestsPerMonth,
            _ => throw new ArgumentOutOfRangeException(nameof(limitType), limitType, $"Unknown limit type: '{limitType}'"),
        };
    }
}
