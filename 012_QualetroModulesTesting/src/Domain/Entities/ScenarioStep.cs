using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// One step of a scenario: either a test case to run ("TestCase") or a pause ("Wait") of
/// WaitDurationMs; an optional condition decides at run time whether it runs.
/// </summary>
public class ScenarioStep : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public const string TestCaseStepType = "TestCase";
    public const string WaitStepType = "Wait";

    public long OrganizationId { get; private set; }
    public long TestScenarioId { get; private set; }
    /// <summary>
    /// Null for wait steps, which run no test case.
    /// </summary>
    public long? TestCaseId { get; private set; }
    public int Order { get; private set; }
    public bool IsEnabled { get; private set; } = true;
    public string? ConditionJson { get; private set; }
    public string StepType { get; private set; } = TestCaseStepType;
    public int? WaitDurationMs { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    public TestScenario TestScenario { get; private set; } = null!;
    public TestCase? TestCase { get; private set; }

    private ScenarioStep() { } // EF Core constructor

    public static ScenarioStep Create(
        long testScenarioId,
        long testCaseId,
        int order,
        bool isEnabled = true,
        string? conditionJson = null)
    {
        return new ScenarioStep
        {
            TestScenarioId = testScenarioId,
            TestCaseId = testCaseId,
            Order = order,
            IsEnabled = isEnabled,
            ConditionJson = conditionJson,
            StepType = TestCaseStepType
        };
    }

    /// <summary>
    /// A step that only waits; the duration must not be negative.
    /// </summary>
    public static ScenarioStep CreateWaitStep(
        long testScenarioId,
        int order,
        int waitDurationMs,
        bool isEnabled = true,
        string? conditionJson = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(waitDurationMs);

        return new ScenarioStep
        {
            TestScenarioId = testScenarioId,
            Order = order,
            IsEnabled = isEnabled,
            ConditionJson = conditionJson,
            StepType = WaitStepType,
            WaitDurationMs = waitDurationMs
        };
    }

    public void Update(long? testCaseId, bool isEnabled, string? conditionJson)
    {
        TestCaseId = testCaseId;
        IsEnabled = isEnabled;
        ConditionJson = conditionJson;
    }

    public void UpdateOrder(int order)
    {
        Order = order;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
