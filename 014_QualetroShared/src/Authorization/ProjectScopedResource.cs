namespace Qualetro.Shared.Authorization;

/// <summary>
/// Kinds of sub-resource whose project is resolved by an <see cref="ISubResourceProjectResolver"/>
/// for <see cref="RequireProjectAccessViaAttribute"/>.
/// </summary>
public enum ProjectScopedResource
{
    // API design
    ApiSpecification,
    Endpoint,
    GovernanceAlert,

    // Monitoring
    Monitor,
    MonitorAlert,
    AlertPolicy,
    AlertPolicyAssignment,
    Incident,
    MaintenanceWindow,

    // Mock server
    MockServer,
    MockRule,
    SmartMockMatchingRule,
    MockRequestLog,

    // Testing
    TestSuite,
    TestCase,
    TestScenario,
    ScenarioStep,
    ScenarioRun,
    TestRun,
    TestResult,
    Assertion,
    TestRequestHeader,
    ResponseExtraction,
    TestSchedule,
    TestDataSet,
    TestReport,
    ScriptSnippet,
    PreTestStep,
}
