/*
 * Tracks a single execution of a test suite as a small state machine. Create puts it in Pending,
 * Start moves it to Running, and Complete, MarkAsError or Cancel finish it with a UTC completion
 * time, a duration and a final status. The counts of passed, failed, pending and blocked cases are
 * supplied by the caller at completion rather than derived from the attached results. Those
 * results are appended through the assembly-internal AddResult. Baseline, performance settings and
 * soft-delete fields are set independently of the status.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

public class TestRun : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long TestSuiteId { get; private set; }
    public DateTime StartedAt { get; private set; }
    public DateTime? CompletedAt { get; private set; }
    public long? DurationMs { get; private set; }
    public TestRunStatus Status { get; private set; }
    public int TotalCases { get; private set; }
    public int PassedCases { get; private set; }
    public int FailedCases { get; private set; }
    public int PendingCases { get; private set; }
    public int BlockedCases { get; private set; }
    public long? EnvironmentId { get; private set; }
    public string? BaselineVersionNumber { get; private set; }
    public bool? BaselineIsFrozen { get; private set; }
    public string? CheckedVersionNumber { get; private set; }
    public long? DataSetId { get; private set; }
    public string? PerformanceMetricsJson { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    // Performance test configuration
    public int Iterations { get; private set; } = 1;
    public int Threads { get; private set; } = 1;

    // Navigation properties
    public TestSuite TestSuite { get; private set; } = null!;

    private readonly List<TestResult> _results = new();
    public IReadOnlyCollection<TestResult> Results => _results.AsReadOnly();

    private TestRun() { } // EF Core constructor

    public static TestRun Create(
        long testSuiteId,
        int totalCases,
        long? environmentId = null,
        long? dataSetId = null,
        long organizationId = 0)
    {
        return new TestRun
        {
            OrganizationId = organizationId,
            TestSuiteId = testSuiteId,
            StartedAt = DateTime.UtcNow,
            Status = TestRunStatus.Pending,
            TotalCases = totalCases,
            PassedCases = 0,
            FailedCases = 0,
            EnvironmentId = environmentId,
            DataSetId = dataSetId
        };
    }

    public void Start()
    {
        if (Status != TestRunStatus.Pending)
            throw new InvalidOperationException($"Cannot start test run in {Status} status.");

        Status = TestRunStatus.Running;
        // StartedAt is reset here, so any duration computed later is measured from Start rather
        // than from Create.
        StartedAt = DateTime.UtcNow;
    }
    public void Complete(int passedCases, int failedCases, long? durationMs = null, int pendingCases = 0, int blockedCases = 0)
    {
        // Pending is also accepted, so a run can be completed without ever calling Start; in that
        // case its computed duration spans from Create.
        if (Status != TestRunStatus.Running && Status != TestRunStatus.Pending)
            throw new InvalidOperationException($"Cannot complete test run in {Status} status.");

        CompletedAt = DateTime.UtcNow;
        // A caller-supplied duration takes precedence; otherwise the wall-clock gap since
        // StartedAt is used.
        DurationMs = durationMs ?? (long)(CompletedAt.Value - StartedAt).TotalMilliseconds;
        PassedCases = passedCases;
        FailedCases = failedCases;
        PendingCases = pendingCases;
        BlockedCases = blockedCases;
        // TotalCases, fixed at Create, decides Empty before the failure count is checked. With
        // TotalCases 0 the run is Empty even if failedCases is 3. With TotalCases 5 and
        // failedCases 0 it is Passed, and with failedCases 2 it is Failed.
        Status = TotalCases == 0 ? TestRunStatus.Empty
               : failedCases == 0 ? TestRunStatus.Passed
               : TestRunStatus.Failed;
    }

    public void SetBaseline(string versionNumber, bool? isFrozen, string? checkedVersionNumber = null)
    {
        BaselineVersionNumber = versionNumber;
        BaselineIsFrozen = isFrozen;
        CheckedVersionNumber = checkedVersionNumber;
    }

    /// <summary>
    /// There is no status check, so any run, finished or not, can be switched to Error and have its
    /// completion time overwritten.
    /// </summary>
    public void MarkAsError()
    {
        CompletedAt = DateTime.UtcNow;
        DurationMs = (long)(CompletedAt.Value - StartedAt).TotalMilliseconds;
        Status = TestRunStatus.Error;
    }

    public void Cancel()
    {
        // Only Passed and Failed block cancelling; Empty, Error and already Cancelled runs are
        // overwritten with Cancelled and get a new completion time.
        if (Status == TestRunStatus.Passed || Status == TestRunStatus.Failed)
            throw new InvalidOperationException("Cannot cancel completed test run.");

        CompletedAt = DateTime.UtcNow;
        DurationMs = (long)(CompletedAt.Value - StartedAt).TotalMilliseconds;
        Status = TestRunStatus.Cancelled;
    }

    internal void AddResult(TestResult result)
    {
        _results.Add(result);
    }

    /// <summary>
    /// Overwrites both performance settings and the metrics JSON together; passing no metrics
    /// clears any stored JSON, and Iterations and Threads otherwise keep their default of 1.
    /// </summary>
    public void SetPerformanceConfig(int iterations, int threads, string? metricsJson = null)
    {
        Iterations = iterations;
        Threads = threads;
        PerformanceMetricsJson = metricsJson;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
