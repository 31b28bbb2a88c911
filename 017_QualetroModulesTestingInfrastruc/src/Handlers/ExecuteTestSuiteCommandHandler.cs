/*
 * Runs one test suite end to end and returns a result DTO, optionally storing it as a TestRun.
 * Handle validates the request and checks the monthly test-run quota. It then loads the suite and
 * its live cases, resolves environment variables and fixtures, restores a reset snapshot and runs
 * the pre-run seed before any HTTP case fires. Next it either hands the whole run to the
 * performance engine (Threads above 1) or loops iterations itself, calling ExecuteTestCaseAsync
 * per case while a shared runtime-variable dictionary and the fixture cache carry values from case
 * to case. A post-run seed follows, then persistence and a completion event.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.ExecuteTestSuite;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.Events;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Modules.Testing.Infrastructure.Services.Seeds;
using Qualetro.Modules.Testing.Infrastructure.Services.Snapshots;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Handles executing a test suite via the internal HTTP proxy.
/// Loads the suite with all test cases, headers, variables, and auth for the active environment,
/// makes HTTP requests through the proxy, and evaluates assertions.
/// </summary>
public class ExecuteTestSuiteCommandHandler : ICommandHandler<ExecuteTestSuiteCommand, TestSuiteExecutionResultDto>
{
    /// <summary>
    /// Testing-module context: suites, runs, results, seeds, snapshots and data sets are read
    /// through it, and runs, results and restored snapshots are written through it.
    /// </summary>
    private readonly TestingDbContext _dbContext;
    private readonly IMediator _mediator;
    private readonly IHttpProxyService _httpProxyService;
    private readonly IResponseExtractionService _responseExtractionService;
    /// <summary>
    /// Takes over the whole run when Threads is above 1, so the iteration loop in Handle is not
    /// used on that path.
    /// </summary>
    private readonly IPerformanceTestExecutionService _performanceTestExecutionService;
    private readonly IPerformanceMetricsService _performanceMetricsService;
    private readonly ITestAuthApplicationService _testAuthApplicationService;
    /// <summary>
    /// Produces the read-only guard that goes to auth application, the proxy and the performance
    /// engine, and that decides IsBlocked for each case's method.
    /// </summary>
    private readonly IReadOnlyEnvironmentGuardResolver _readOnlyGuardResolver;
    /// <summary>
    /// Loads the fixture cache that request preparation, snapshot restore, seeds and response
    /// captures all receive.
    /// </summary>
    private readonly Services.Fixtures.IFixtureResolverService _fixtureResolverService;
    private readonly Services.Seeds.ISeedExecutionService _seedExecutionService;
    private readonly Services.Snapshots.ISnapshotRestoreService _snapshotRestoreService;
    /// <summary>
    /// Consulted once per Handle call with the organization's count of runs this month.
    /// </summary>
    private readonly Qualetro.Modules.Billing.Contracts.IBillingModule _billing;
    /// <summary>
    /// Projects-module context, read for the organization's project ids (for the quota count) and
    /// the suite's numeric project id.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    /// <summary>
    /// Shared preparation logic used here for spec base paths, endpoint contracts, schema null
    /// mode, request building, post-response scripts and assertion evaluation.
    /// </summary>
    private readonly ITestRequestPreparationService _requestPreparationService;
    private readonly IProjectsModule _projectsModule;
    private readonly IApiDesignModule _apiDesignModule;
    /// <summary>
    /// Receives per-case start and completion events, used only when live progress is enabled in
    /// Handle.
    /// </summary>
    private readonly ISuiteRunProgressReporter _progressReporter;

    /// <summary>
    /// Fallback request timeout in seconds when a case has no TimeoutMs; the value goes to both
    /// auth application and the proxy.
    /// </summary>
    private const int DefaultTimeoutSeconds = 30;

    /// <summary>
    /// Stores the injected collaborators; the handler keeps no other state, so each Handle call
    /// works only with its own locals.
    /// </summary>
    public ExecuteTestSuiteCommandHandler(
        TestingDbContext dbContext,
        IMediator mediator,
        IHttpProxyService httpProxyService,
        IResponseExtractionService responseExtractionService,
        IPerformanceTestExecutionService performanceTestExecutionService,
        IPerformanceMetricsService performanceMetricsService,
        ITestAuthApplicationService testAuthApplicationService,
        IReadOnlyEnvironmentGuardResolver readOnlyGuardResolver,
        IFixtureResolverService fixtureResolverService,
        ISeedExecutionService seedExecutionService,
        ISnapshotRestoreService snapshotRestoreService,
        Qualetro.Modules.Billing.Contracts.IBillingModule billing,
        ProjectsDbContext projectsDbContext,
        ITestRequestPreparationService requestPreparationService,
        IProjectsModule projectsModule,
        IApiDesignModule apiDesignModule,
        ISuiteRunProgressReporter progressReporter)
    {
        _dbContext = dbContext;
        _mediator = mediator;
        _httpProxyService = httpProxyService;
        _responseExtractionService = responseExtractionService;
        _performanceTestExecutionService = performanceTestExecutionService;
        _performanceMetricsService = performanceMetricsService;
        _testAuthApplicationService = testAuthApplicationService;
        _readOnlyGuardResolver = readOnlyGuardResolver;
        _fixtureResolverService = fixtureResolverService;
        _seedExecutionService = seedExecutionService;
        _snapshotRestoreService = snapshotRestoreService;
        _billing = billing;
        _projectsDbContext = projectsDbContext;
        _requestPreparationService = requestPreparationService;
        _projectsModule = projectsModule;
        _apiDesignModule = apiDesignModule;
        _progressReporter = progressReporter;
    }

    /// <summary>
    /// Runs the setup phases in a fixed order (validation, quota, suite load, environment,
    /// fixtures, snapshot, pre-run seed), executes the cases, then the post-run seed and
    /// persistence. Two early returns skip all later phases: a failed snapshot restore, and a
    /// failed pre-run seed whose StopOnError is set. Both return empty Results with AllPassed
    /// false.
    /// </summary>
    public async Task<TestSuiteExecutionResultDto> Handle(
        ExecuteTestSuiteCommand request,
        CancellationToken cancellationToken)
    {
        // Bounds are inclusive: 1 and 10000 pass, while 0 or 10001 throw before any database work.
        if (request.Iterations < 1 || request.Iterations > 10000)
            throw new ValidationException("Iterations must be between 1 and 10000.", "INVALID_ITERATIONS");

        // DelayMs is only the pause between iterations; 0 means back to back and the upper bound
        // 60000 is one minute.
        if (request.DelayMs < 0 || request.DelayMs > 60000)
            throw new ValidationException("DelayMs must be between 0 and 60000.", "INVALID_DELAY");

        // Resolve the read-only guard for the target project/environment.
        var readOnlyTarget = await _readOnlyGuardResolver.ResolveAsync(
            request.OrganizationId,
            request.ProjectPublicId,
            request.EnvironmentPublicId,
            cancellationToken);

        // Threads above 1 switches to the performance engine later, so this also caps the value
        // handed to that engine at 50.
        if (request.Threads < 1 || request.Threads > 50)
            throw new ValidationException("Threads must be between 1 and 50.", "INVALID_THREADS");

        // A data set supplies its own iteration count (one per row), so an explicit Iterations
        // above 1 would conflict; Iterations of exactly 1 is allowed together with a data set.
        if (request.DataSetPublicId.HasValue && request.Iterations > 1)
            throw new ValidationException("Cannot combine data-driven execution with multiple iterations. Use either DataSetPublicId or Iterations > 1, not both.", "INVALID_DATA_DRIVEN_ITERATIONS");

        // Billing: enforce test_runs_per_month limit.
        var orgProjectIds = await _projectsDbContext.Projects
            .Where(p => p.OrganizationId == request.OrganizationId)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        // First instant of the current UTC month; for example, a call on the 17th at 14:05 UTC
        // gives the 1st at 00:00 UTC, and runs created at or after it count toward the quota.
        var startOfMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        // Counts runs across every project of the organization, matched through each run's suite,
        // so the quota is per organization rather than per project. Only rows in TestRuns count,
        // so executions with PersistResults false add nothing here.
        var testRunsThisMonth = await _dbContext.TestRuns
            .Where(r => orgProjectIds.Contains(r.TestSuite.ProjectId) && r.CreatedAt >= startOfMonth)
            .CountAsync(cancellationToken);

        // The count taken before this run starts is what gets passed; the billing module decides
        // whether it is within the limit.
        await _billing.CheckLimitAsync(
            request.OrganizationId,
            "test_runs_per_month",
            testRunsThisMonth,
            cancellationToken);

        // Wall clock for TotalElapsedMs. It starts after validation and the quota check, so those
        // are excluded, while suite loading, snapshot restore, seeds and cases are included.
        var stopwatch = Stopwatch.StartNew();

        // Resolve the internal numeric project id from the request's public id.
        // Suites are looked up by the resolved numeric FK.
        long projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Load the test suite with all related entities, in execution order
        var testSuite = await _dbContext.TestSuites
            .Include(ts => ts.TestCases.Where(tc => !tc.IsDeleted).OrderBy(tc => tc.Order))
                .ThenInclude(tc => tc.RequestConfig)
                .ThenInclude(rc => rc!.Headers.Where(h => !h.IsDeleted))
            .Include(ts => ts.TestCases.Where(tc => !tc.IsDeleted).OrderBy(tc => tc.Order))
                .ThenInclude(tc => tc.Assertions.Where(a => !a.IsDeleted && a.IsEnabled).OrderBy(a => a.Order))
            .Include(ts => ts.TestCases.Where(tc => !tc.IsDeleted).OrderBy(tc => tc.Order))
                .ThenInclude(tc => tc.ResponseExtractions.Where(e => !e.IsDeleted).OrderBy(e => e.Order))
            .AsNoTracking()
            .AsSplitQuery()
            .FirstOrDefaultAsync(ts => ts.PublicId == request.TestSuitePublicId && !ts.IsDeleted && ts.ProjectId == projectId, cancellationToken);

        // The query matches only a suite whose public id and resolved project both fit and that is
        // not deleted, so a suite from another project lands here as not found. Every filtered
        // Include repeats the same TestCases filter and ordering, as EF Core requires for one
        // navigation. AsSplitQuery loads each collection in its own query, and AsNoTracking keeps
        // the graph detached.
        if (testSuite is null)
            throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");

        // Order test cases by suite order
        var orderedTestCases = testSuite.TestCases
            .OrderBy(tc => tc.Order)
            .ToList();

        // Optional subset selection: when CaseIds is supplied and non-empty, run only the
        // matching cases (in original suite order). An empty/null list means "run all".
        if (request.CaseIds != null && request.CaseIds.Count > 0)
        {
            // Ids that match no live case are dropped silently, and duplicates collapse in the
            // set, so each case still runs once and in suite order. If no id matches, each
            // iteration runs zero cases.
            var selectedSet = request.CaseIds.ToHashSet();
            orderedTestCases = orderedTestCases
                .Where(tc => selectedSet.Contains(tc.PublicId))
                .ToList();
        }

        // Pre-load spec path prefixes for all linked endpoints (server URL path composition)
        var basePaths = await _requestPreparationService.PreloadSpecBasePathsAsync(
            orderedTestCases.Where(tc => tc.LinkedEndpointId.HasValue).Select(tc => tc.LinkedEndpointId!.Value),
            cancellationToken);

        // Load environment variables if environment is specified
        IReadOnlyList<EnvironmentVariableDto> envVariables = [];
        // Stays null without an environment; it is stored on a persisted run and used to pick the
        // pinned contract baseline.
        long? environmentId = null;
        if (request.EnvironmentPublicId.HasValue)
        {
            // Secrets are resolved and the base URL is injected, so both the seeds and the
            // requests see the effective values for this environment.
            envVariables = await _projectsModule.GetEnvironmentVariablesInProjectAsync(
                request.ProjectPublicId, request.EnvironmentPublicId.Value, includeSecrets: true, injectBaseUrl: true, cancellationToken)
                ?? throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

            // Two lookups are needed: the first yields the variables by public id, this one the
            // numeric environment id. Either returning null throws the same not-found error.
            var env = await _projectsModule.GetEnvironmentInProjectAsync(projectId, request.EnvironmentPublicId.Value, cancellationToken)
                ?? throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");
            environmentId = env.Id;
        }

        // Phase 1: Load fixture values into the shared cache
        var fixtureScope = FixtureScope.Parse(testSuite.FixtureScopeJson);
        // Created once per run and never reset between iterations. Captures in
        // ExecuteTestCaseAsync add to it, so unlike runtime variables it carries values across
        // iterations.
        FixtureCache fixtureCache = await _fixtureResolverService.LoadFixturesAsync(
            testSuite.ProjectId, fixtureScope, cancellationToken);

        // Phase 2: If suite has a ResetSnapshotId, restore the snapshot BEFORE any seeds.
        // Seeds (and HTTP steps) then operate on that controlled baseline.
        SnapshotRestoreResultDto? snapshotRestore = null;
        // Restore runs before the pre-run seed so that seeds operate on the restored baseline. A
        // missing or soft-deleted snapshot is skipped without error.
        if (testSuite.ResetSnapshotId is { } resetSnapshotId)
        {
            // Loaded with tracking (no AsNoTracking) because MarkRestored below changes it and
            // SaveChangesAsync must persist that change.
            var snapshot = await _dbContext.Snapshots
                .FirstOrDefaultAsync(s => s.Id == resetSnapshotId && !s.IsDeleted, cancellationToken);

            if (snapshot is not null)
            {
                // If the snapshot was taken at a specific seed state, load that seed for the restore.
                Seed? anchoringSeed = null;
                // The anchoring seed may come back null if it was soft-deleted, in which case the
                // restore service receives null.
                if (snapshot.BaseSeedId is { } baseSeedId)
                {
                    anchoringSeed = await _dbContext.Seeds
                        .AsNoTracking()
                        .FirstOrDefaultAsync(s => s.Id == baseSeedId && !s.IsDeleted, cancellationToken);
                }

                // Receives the same environment variables and fixture cache as the cases, plus a
                // context naming organization, user, project and environment.
                var restoreOutcome = await _snapshotRestoreService.RestoreAsync(
                    snapshot, envVariables, fixtureCache, anchoringSeed, cancellationToken,
                    new Services.Seeds.SeedExecutionContext(
                        request.OrganizationId,
                        request.UserId,
                        request.ProjectPublicId,
                        request.EnvironmentPublicId));
                snapshotRestore = restoreOutcome.ResultDto;

                // Persist the re-recorded state/warnings before the fail-fast return below.
                if (restoreOutcome.ResultDto.Success && restoreOutcome.ReRecordedStateJson is not null)
                {
                    // Only a successful restore that re-recorded state is saved; a failed restore
                    // goes on to the early return below without writing anything.
                    snapshot.MarkRestored(restoreOutcome.ReRecordedStateJson, restoreOutcome.ReRecordedWarningsJson);
                    snapshot.SetModified();
                    // A concurrency conflict is swallowed, so the run continues on the restored
                    // data even when the snapshot row could not be updated.
                    try { await _dbContext.SaveChangesAsync(cancellationToken); }
                    catch (DbUpdateConcurrencyException) { /* snapshot archived between restore and save — ignore */ }
                }

                // Fail fast: no seeds or cases run and nothing is persisted. The caller gets empty
                // Results, AllPassed false and the restore DTO explaining the failure.
                if (!restoreOutcome.ResultDto.Success)
                {
                    stopwatch.Stop();
                    return new TestSuiteExecutionResultDto(
                        Results: [],
                        ExtractedVariables: new Dictionary<string, string>(),
                        AllPassed: false,
                        TotalElapsedMs: stopwatch.ElapsedMilliseconds,
                        ResetSnapshotResult: snapshotRestore);
                }
            }
        }

        // Phase 3: Run pre-run seed BEFORE any HTTP requests fire.
        SeedExecutionResultDto? preRunSeedResult = null;
        // Case-insensitive dictionary handed to the pre-run seed. Whatever it holds afterwards
        // becomes the starting runtime variables of every iteration, and without a pre-run seed it
        // stays empty.
        var seedRuntimeVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Same lookup pattern as the snapshot: a missing or deleted seed is skipped silently.
        if (testSuite.PreRunSeedId is { } preRunSeedId)
        {
            var preRunSeed = await _dbContext.Seeds
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == preRunSeedId && !s.IsDeleted, cancellationToken);

            if (preRunSeed is not null)
            {
                // Runs the seed's PreRunSequenceJson; the post-run phase below reads
                // PostRunSequenceJson from its own seed instead.
                preRunSeedResult = await _seedExecutionService.ExecuteAsync(
                    preRunSeed,
                    preRunSeed.PreRunSequenceJson,
                    envVariables,
                    seedRuntimeVariables,
                    fixtureCache,
                    cancellationToken,
                    new Services.Seeds.SeedExecutionContext(
                        request.OrganizationId,
                        request.UserId,
                        request.ProjectPublicId,
                        request.EnvironmentPublicId));

                // A failed seed stops the run only when StopOnError is set; otherwise cases run
                // anyway and the failure is reported in PreRunSeedResult.
                if (!preRunSeedResult.Success && preRunSeed.StopOnError)
                {
                    stopwatch.Stop();
                    return new TestSuiteExecutionResultDto(
                        Results: [],
                        ExtractedVariables: new Dictionary<string, string>(),
                        AllPassed: false,
                        TotalElapsedMs: stopwatch.ElapsedMilliseconds,
                        PreRunSeedResult: preRunSeedResult,
                        ResetSnapshotResult: snapshotRestore);
                }
            }
        }

        // Performance mode: when Threads > 1, hand off to the in-memory performance engine.
        if (request.Threads > 1)
        {
            // This check comes after the snapshot restore and the pre-run seed, so their effects
            // have already happened when it throws.
            if (request.DataSetPublicId.HasValue)
                throw new ValidationException("Cannot combine performance mode (Threads > 1) with data-driven execution.", "INVALID_PERFORMANCE_DATA_DRIVEN");

            // Fresh random id for the performance engine; request.ProgressRunId is not used on
            // this path.
            var progressRunIdForPerf = Guid.NewGuid().ToString();
            // The engine gets the ordered cases, environment variables, run settings, auth
            // override and read-only guard, and executes the cases itself; ExecuteTestCaseAsync
            // and the loop below are not involved.
            var perfResult = await _performanceTestExecutionService.ExecuteAsync(
                testSuite,
                orderedTestCases,
                envVariables,
                request.Iterations,
                request.Threads,
                request.DelayMs,
                request.OnError,
                progressRunIdForPerf,
                request.ProjectPublicId,
                request.EnvironmentPublicId,
                request.UserId,
                request.AuthConfigOverride,
                readOnlyTarget,
                cancellationToken);

            Guid? perfTestRunPublicId = null;
            // Stores only an aggregate run; see PersistPerformanceTestRunAsync.
            if (request.PersistResults)
            {
                perfTestRunPublicId = await PersistPerformanceTestRunAsync(testSuite, request, perfResult, environmentId, cancellationToken);
            }

            // Returns directly, so ExtractedVariables is empty, no data set is loaded and no
            // post-run seed runs for performance executions.
            return new TestSuiteExecutionResultDto(
                Results: perfResult.AllResults,
                ExtractedVariables: new Dictionary<string, string>(),
                AllPassed: perfResult.AllPassed,
                TotalElapsedMs: perfResult.TotalElapsedMs,
                TestRunPublicId: perfTestRunPublicId,
                Iterations: request.Iterations,
                IterationResults: perfResult.IterationResults,
                Threads: request.Threads,
                PerformanceMetrics: perfResult.Metrics,
                ResetSnapshotResult: snapshotRestore);
        }

        // Determine effective iterations: data-driven uses dataset row count as iteration count.
        TestDataSet? dataSet = null;
        string[]? dataColumns = null;
        string[][]? dataRows = null;

        if (request.DataSetPublicId.HasValue)
        {
            // Scoped to this suite through TestSuiteId, so a data set that belongs to another
            // suite is reported as not found.
            dataSet = await _dbContext.TestDataSets
                .AsNoTracking()
                .FirstOrDefaultAsync(ds => ds.PublicId == request.DataSetPublicId.Value && !ds.IsDeleted && ds.TestSuiteId == testSuite.Id, cancellationToken);

            if (dataSet is null)
                throw new NotFoundException("Test data set not found.", "TEST_DATA_SET_NOT_FOUND");

            // Column names and rows come from the data set's JSON; a JSON null deserializes to
            // null and is replaced by an empty array.
            dataColumns = JsonSerializer.Deserialize<string[]>(dataSet.ColumnsJson) ?? [];
            dataRows = JsonSerializer.Deserialize<string[][]>(dataSet.RowsJson) ?? [];
        }

        // A data set with zero rows is not data-driven: execution falls back to
        // request.Iterations, which validation forced to 1, so the suite runs once without row
        // variables.
        bool isDataDriven = dataSet is not null && dataRows is not null && dataRows.Length > 0;
        // For example, a data set with 4 rows gives 4 iterations, with request.Iterations being 1
        // by validation.
        int totalIterations = isDataDriven ? dataRows!.Length : request.Iterations;

        // Only single-iteration runs (one-off executions) are live-tracked. This avoids
        // incremental events from polluting Test Executor / Test Monitor multi-iteration flows.
        Guid? progressRunId = request.ProgressRunId;
        // For example, ProgressRunId set with Iterations 1 enables events, while Iterations 2 or
        // any data-driven run disables them even when an id is given.
        bool enableLiveProgress = progressRunId != null && !isDataDriven && totalIterations == 1;

        string? progressRunIdString = progressRunId?.ToString();

        // Resolve schema null mode for this project once, so all iterations of the run use the same mode.
        var schemaNullMode = await _requestPreparationService.GetSchemaNullModeAsync(projectId, cancellationToken);

        // Resolve auth once for the whole run; the result is shared across every case and iteration.
        var preResolvedAuth = await _testAuthApplicationService.PreResolveAuthAsync(
            orderedTestCases.Select(tc => tc.Id),
            request.AuthConfigOverride,
            request.EnvironmentPublicId,
            request.ProjectPublicId,
            request.UserId,
            cancellationToken);

        // Resolve the linked endpoints' spec contracts once for the run.
        var endpointContracts = await _requestPreparationService.PreloadEndpointContractsAsync(
            orderedTestCases.Where(tc => tc.LinkedEndpointId.HasValue).Select(tc => tc.LinkedEndpointId!.Value),
            cancellationToken);

        // Storage for results across iterations
        var allResults = new List<TestCaseExecutionResultDto>();
        var iterationResults = new List<IterationResultDto>();
        // One dictionary reused by every iteration, cleared and reseeded at each start. After the
        // loop it holds the last iteration's variables, which become ExtractedVariables in the
        // result and the post-run seed's input.
        var sharedRuntimeVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool allIterationsPassed = true;
        // Set only by OnError Abort; the loop condition checks it, so no further iteration starts.
        bool suiteLevelAbort = false;

        // Execute iterations
        for (int iteration = 0; iteration < totalIterations && !suiteLevelAbort; iteration++)
        {
            // No delay before the first iteration. With 3 iterations and DelayMs 500 there are two
            // waits, about 1000 ms in total, and each wait honors cancellation.
            if (iteration > 0 && request.DelayMs > 0)
                await Task.Delay(request.DelayMs, cancellationToken);

            var iterStopwatch = Stopwatch.StartNew();
            var iterationCaseResults = new List<TestCaseExecutionResultDto>();
            bool iterationPassed = true;
            bool skippedByErrorBehavior = false;

            // Start each iteration from the pre-run seed output
            var runtimeVariables = sharedRuntimeVariables;
            // Clearing rather than allocating keeps the same instance, and variables extracted in
            // one iteration never reach the next.
            runtimeVariables.Clear();
            foreach (var (k, v) in seedRuntimeVariables)
                runtimeVariables[k] = v;

            // Build row-specific data variables for data-driven execution
            Dictionary<string, string>? rowDataVariables = null;
            if (isDataDriven)
            {
                rowDataVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Pairs columns with row cells by index and stops at the shorter length, so 3
                // columns and a 2-cell row set only the first two names. Duplicate column names
                // overwrite case-insensitively with the later cell.
                for (int col = 0; col < dataColumns!.Length && col < dataRows![iteration].Length; col++)
                    rowDataVariables[dataColumns[col]] = dataRows![iteration][col];
            }

            int caseIndex = 0;
            foreach (var testCase in orderedTestCases)
            {
                // caseIndex is zero-based for the start event, while the completion event reports
                // the 1-based count of cases done so far.
                if (enableLiveProgress)
                {
                    await _progressReporter.ReportCaseStartedAsync(
                        progressRunIdString!, testCase.PublicId, caseIndex,
                        orderedTestCases.Count, cancellationToken);
                }

                // Runtime variables are passed by reference, so values merged in after this call
                // are visible to the next case's request preparation.
                var result = await ExecuteTestCaseAsync(testCase, request, envVariables, runtimeVariables, rowDataVariables, fixtureCache, schemaNullMode, basePaths, preResolvedAuth, endpointContracts, readOnlyTarget, cancellationToken);
                iterationCaseResults.Add(result);
                caseIndex++;

                if (enableLiveProgress)
                {
                    await _progressReporter.ReportCaseCompletedAsync(
                        progressRunIdString!,
                        testCase.PublicId,
                        result.Passed ?? false,
                        result.IsPending,
                        result.IsBlocked,
                        result.StatusCode,
                        result.ElapsedMilliseconds,
                        iterationCaseResults.Count,
                        orderedTestCases.Count,
                        result.ConsumedVariables,
                        result.ExtractedVariables,
                        cancellationToken);
                }

                // A case fails the iteration when Passed is false or it carries an error; a null
                // Passed with no error does not.
                if (result.Passed is false || result.Error is not null)
                {
                    iterationPassed = false;

                    // When Stop or Abort breaks out of the loop, the failing case's extracted
                    // variables are not merged, because the merge comes after the break.
                    switch (request.OnError)
                    {
                        case Domain.Enums.OnErrorBehavior.Stop:
                            // Skip remaining cases in this iteration, continue to next iteration.
                            skippedByErrorBehavior = true;
                            break;
                        case Domain.Enums.OnErrorBehavior.Abort:
                            // Stop remaining cases in this iteration AND the whole multi-run loop.
                            skippedByErrorBehavior = true;
                            suiteLevelAbort = true;
                            break;
                    }

                    // With any OnError value other than Stop or Abort, a failure is
                    // recorded and the loop keeps running the remaining cases.
                    if (skippedByErrorBehavior) break; // Exit foreach
                }

                // Capture extracted variables for next test case
                if (result.ExtractedVariables is not null)
                    foreach (var kvp in result.ExtractedVariables)
                        runtimeVariables[kvp.Key] = kvp.Value;
            }

            iterStopwatch.Stop();
            // allResults is flat across iterations and in execution order; PersistTestRunAsync
            // counts over it.
            allResults.AddRange(iterationCaseResults);
            if (!iterationPassed) allIterationsPassed = false;

            // IterationNumber is 1-based while DataRowIndex is the 0-based row; the row variables
            // are copied into a new dictionary for the DTO.
            iterationResults.Add(new IterationResultDto(
                IterationNumber: iteration + 1,
                Results: iterationCaseResults,
                AllPassed: iterationPassed,
                ElapsedMs: iterStopwatch.ElapsedMilliseconds,
                WasAborted: skippedByErrorBehavior,
                DataRowIndex: isDataDriven ? iteration : null,
                DataRowValues: rowDataVariables is not null ? new Dictionary<string, string>(rowDataVariables) : null));
        }

        // Phase 4: Run post-run seed AFTER all main test cases, even on failures.
        SeedExecutionResultDto? postRunSeedResult = null;

        // Runs after the loop whatever the outcome, including after Abort, but not after the early
        // returns or on the performance path above.
        if (testSuite.PostRunSeedId is { } postRunSeedId)
        {
            var postRunSeed = await _dbContext.Seeds
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == postRunSeedId && !s.IsDeleted, cancellationToken);

            if (postRunSeed is not null)
            {
                // A copy of the last iteration's variables, so changes the seed makes do not alter
                // the ExtractedVariables returned to the caller.
                var postRunRuntimeVars = new Dictionary<string, string>(sharedRuntimeVariables, StringComparer.OrdinalIgnoreCase);

                // The post-run result is only reported; unlike the pre-run seed, a failure here
                // does not change AllPassed or stop persistence.
                postRunSeedResult = await _seedExecutionService.ExecuteAsync(
                    postRunSeed,
                    postRunSeed.PostRunSequenceJson,
                    envVariables,
                    postRunRuntimeVars,
                    fixtureCache,
                    cancellationToken,
                    new Services.Seeds.SeedExecutionContext(
                        request.OrganizationId,
                        request.UserId,
                        request.ProjectPublicId,
                        request.EnvironmentPublicId));
            }
        }

        // Stopped before persistence, so TotalElapsedMs and the stored run duration exclude the
        // database writes below.
        stopwatch.Stop();

        // Persist test run if requested
        Guid? testRunPublicId = null;

        if (request.PersistResults)
        {
            testRunPublicId = await PersistTestRunAsync(
                testSuite,
                request,
                allResults,
                iterationResults,
                allIterationsPassed,
                stopwatch.ElapsedMilliseconds,
                dataSet?.Id,
                environmentId,
                cancellationToken);
        }

        // Build result — use last iteration's variables for the summary
        bool isMultiIteration = isDataDriven || request.Iterations > 1;
        // IterationResults is filled only for data-driven or multi-iteration runs; a single plain
        // run returns null there even though one entry was collected.
        return new TestSuiteExecutionResultDto(
            Results: allResults,
            ExtractedVariables: sharedRuntimeVariables,
            AllPassed: allIterationsPassed,
            TotalElapsedMs: stopwatch.ElapsedMilliseconds,
            TestRunPublicId: testRunPublicId,
            Iterations: totalIterations,
            IterationResults: isMultiIteration ? iterationResults : null,
            DataSetName: dataSet?.Name,
            DataRowCount: isDataDriven ? dataRows!.Length : null,
            PreRunSeedResult: preRunSeedResult,
            PostRunSeedResult: postRunSeedResult,
            ResetSnapshotResult: snapshotRestore);
    }

    /// <summary>
    /// Stores one TestRun holding the performance config and serialized metrics, saves it, then
    /// publishes TestRunCompletedEvent; no TestResult rows are written.
    /// </summary>
    private async Task<Guid> PersistPerformanceTestRunAsync(
        TestSuite testSuite,
        ExecuteTestSuiteCommand request,
        PerformanceExecutionResultDto perfResult,
        long? environmentId,
        CancellationToken cancellationToken)
    {
        // Performance runs are aggregated at the run level — no per-iteration TestResults stored.
        var testRun = TestRun.Create(
            testSuite.Id,
            totalCases: perfResult.AllResults.Count,
            environmentId: environmentId,
            organizationId: testSuite.OrganizationId);
        testRun.SetCreated(request.UserId);

        var metricsJson = JsonSerializer.Serialize(perfResult.Metrics);
        testRun.SetPerformanceConfig(request.Iterations, request.Threads, metricsJson);
        testRun.Start();
        // Passed counts results with Passed true, and failed counts Passed false or any error;
        // results with Passed null and no error count in neither.
        var performancePassed = perfResult.AllResults.Count(r => r.Passed == true);
        var performanceFailed = perfResult.AllResults.Count(r => r.Passed == false || r.Error is not null);
        // Start and Complete are called back to back after the work is done, with the engine's
        // TotalElapsedMs as the duration.
        testRun.Complete(performancePassed, performanceFailed, perfResult.TotalElapsedMs);

        _dbContext.TestRuns.Add(testRun);
        // Saved first, then the event is published with the run's ids and counts.
        await _dbContext.SaveChangesAsync(cancellationToken);

        await _mediator.Publish(new TestRunCompletedEvent(testRun.Id, testRun.PublicId, testSuite.Id, testSuite.PublicId, testSuite.Name, testSuite.ProjectId, testRun.Status, testRun.TotalCases, testRun.PassedCases, testRun.FailedCases, testRun.DurationMs, testRun.StartedAt, testRun.CompletedAt!.Value), cancellationToken);

        return testRun.PublicId;
    }

    /// <summary>
    /// Writes the run, its contract baseline and one TestResult per executed case across all
    /// iterations, then publishes TestRunCompletedEvent.
    /// </summary>
    private async Task<Guid> PersistTestRunAsync(
        TestSuite testSuite,
        ExecuteTestSuiteCommand request,
        IReadOnlyList<TestCaseExecutionResultDto> results,
        IReadOnlyList<IterationResultDto> iterationResults,
        bool allPassed,
        long totalElapsedMs,
        long? dataSetId,
        long? environmentId,
        CancellationToken cancellationToken)
    {
        var testRun = TestRun.Create(
            testSuite.Id,
            totalCases: results.Count,
            environmentId: environmentId,
            dataSetId: dataSetId,
            organizationId: testSuite.OrganizationId);
        testRun.SetCreated(request.UserId);

        // Record which contract version this run executed against.
        var (appliedVersion, frozen, checkedVersion) = await ResolveRunBaselineAsync(testSuite, environmentId, cancellationToken);
        // Records which contract version the run used; all three values are null when the suite
        // has no linked endpoint or no pinned contract.
        testRun.SetBaseline(appliedVersion, frozen, checkedVersion);

        testRun.Start();
        // The categories are exclusive, in priority order pending, blocked, then passed or failed.
        // For example, results that are pending, blocked, passed and errored give 1, 1, 1 and 1,
        // and a case both pending and blocked counts only as pending.
        var runPending = results.Count(r => r.IsPending);
        var runBlocked = results.Count(r => r.IsBlocked && !r.IsPending);
        var runPassed = results.Count(r => r.Passed == true && !r.IsPending && !r.IsBlocked);
        var runFailed = results.Count(r => (r.Passed == false || r.Error is not null) && !r.IsPending && !r.IsBlocked);
        testRun.Complete(runPassed, runFailed, totalElapsedMs, runPending, runBlocked);

        _dbContext.TestRuns.Add(testRun);
        // First save; the TestResult rows below reference testRun.Id, so the run must be stored
        // before they are built.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Persist test results for each iteration
        int globalIndex = 0;
        foreach (var iteration in iterationResults)
        {
            foreach (var result in iteration.Results)
            {
                // Incremented before the lookup, so the index runs 1, 2, 3 across all iterations
                // (2 iterations of 3 cases give 1 to 6), and a skipped result leaves a gap.
                globalIndex++;

                // Match result back to test case entity
                var testCaseEntity = testSuite.TestCases.FirstOrDefault(tc => tc.PublicId == result.TestCaseId);
                // Matched by public id against the suite's loaded cases; a result whose case is
                // not among them gets no TestResult row.
                if (testCaseEntity is null) continue;

                // An error result keeps the request details but no response or assertion data, and
                // there an empty resolved URL is stored as null. Dictionaries and lists are
                // serialized to JSON strings.
                var testResult = result.Error is not null
                    ? TestResult.CreateError(testRun.Id, testCaseEntity.Id, globalIndex,
                        result.Error, result.ElapsedMilliseconds,
                        dataRowIndex: iteration.DataRowIndex,
                        resolvedRequestUrl: string.IsNullOrEmpty(result.ResolvedUrl) ? null : result.ResolvedUrl,
                        resolvedRequestHeaders: result.ResolvedHeaders is not null ? JsonSerializer.Serialize(result.ResolvedHeaders) : null,
                        resolvedRequestBody: result.ResolvedBody,
                        organizationId: testRun.OrganizationId,
                        isPending: result.IsPending,
                        isBlocked: result.IsBlocked)
                    : TestResult.CreateSuccess(
                        testRun.Id, testCaseEntity.Id, globalIndex,
                        passed: result.Passed ?? false,
                        statusCode: result.StatusCode,
                        statusText: result.StatusText,
                        elapsedMs: result.ElapsedMilliseconds,
                        responseHeaders: result.Headers is not null ? JsonSerializer.Serialize(result.Headers) : null,
                        responseBody: result.Body,
                        assertionResults: result.AssertionResults is not null ? JsonSerializer.Serialize(result.AssertionResults) : null,
                        extractedVariables: result.ExtractedVariables is not null ? JsonSerializer.Serialize(result.ExtractedVariables) : null,
                        preRequestScriptOutput: result.PreRequestScriptOutput is not null ? JsonSerializer.Serialize(result.PreRequestScriptOutput) : null,
                        preRequestScriptError: result.PreRequestScriptError,
                        postResponseScriptOutput: result.PostResponseScriptOutput is not null ? JsonSerializer.Serialize(result.PostResponseScriptOutput) : null,
                        postResponseScriptError: result.PostResponseScriptError,
                        dataRowIndex: iteration.DataRowIndex,
                        resolvedRequestUrl: result.ResolvedUrl,
                        resolvedRequestHeaders: result.ResolvedHeaders is not null ? JsonSerializer.Serialize(result.ResolvedHeaders) : null,
                        resolvedRequestBody: result.ResolvedBody,
                        responseSizeBytes: result.ResponseSizeBytes,
                        organizationId: testRun.OrganizationId,
                        isPending: result.IsPending,
                        isBlocked: result.IsBlocked);

                testResult.SetCreated(request.UserId);
                _dbContext.TestResults.Add(testResult);
            }
        }

        // Second save writes all TestResult rows; the event is published only after both saves
        // have succeeded.
        await _dbContext.SaveChangesAsync(cancellationToken);
        await _mediator.Publish(new TestRunCompletedEvent(testRun.Id, testRun.PublicId, testSuite.Id, testSuite.PublicId, testSuite.Name, testSuite.ProjectId, testRun.Status, testRun.TotalCases, testRun.PassedCases, testRun.FailedCases, testRun.DurationMs, testRun.StartedAt, testRun.CompletedAt!.Value), cancellationToken);

        return testRun.PublicId;
    }

    /// <summary>
    /// Resolves which contract version a run executed against, for the run's frozen baseline.
    /// <list type="bullet">
    ///   <item><description><c>appliedVersion</c> — the pinned contract version of the suite's first linked endpoint.</description></item>
    ///   <item><description><c>frozen</c> — whether that pinned contract is frozen.</description></item>
    ///   <item><description><c>checkedVersion</c> — the checked version resolved from the spec versions
    ///   linked to the suite's test cases.</description></item>
    /// </list>
    /// Returns all-null when there are no linked endpoints or no pinned baseline.
    /// </summary>
    private async Task<(string? appliedVersion, bool? frozen, string? checkedVersion)> ResolveRunBaselineAsync(
        TestSuite testSuite, long? environmentId, CancellationToken cancellationToken)
    {
        // Drive off the suite's linked-endpoint set (already eager-loaded with the suite).
        long linkedEndpointId = testSuite.TestCases
            .Where(tc => tc.LinkedEndpointId.HasValue)
            .Select(tc => tc.LinkedEndpointId!.Value)
            .FirstOrDefault();
        // FirstOrDefault on long gives 0 when no case links an endpoint, so 0 stands for none. The
        // first linked case in loaded order decides, taken from all live cases, not only a CaseIds
        // subset.
        if (linkedEndpointId == 0)
            return (null, null, null);

        // The pinned contract for that endpoint (cross-module ref).
        var baseline = await _apiDesignModule.GetPinnedContractForEndpointAsync(linkedEndpointId, environmentId, cancellationToken);
        if (!baseline.HasBaseline)
            return (null, null, null);

        // The spec versions linked to this suite's test cases.
        var linkedVersionIds = RunContractBaseline.LinkedVersionIds(testSuite.TestCases);
        // Skips the cross-module call when no spec versions are linked, and uses an empty map
        // instead.
        var linkedVersions = linkedVersionIds.Count > 0
            ? await _apiDesignModule.GetSpecVersionsByIdsAsync(linkedVersionIds, cancellationToken)
            : new Dictionary<long, Qualetro.Modules.ApiDesign.Contracts.Dtos.SpecVersionDto>();

        string? checkedVersion = RunContractBaseline.ResolveCheckedVersion(testSuite.TestCases, linkedVersions);

        return (baseline.VersionNumber, baseline.IsFrozen, checkedVersion);
    }

    /// <summary>
    /// Runs one case: prepares the request, applies the pre-resolved auth, sends it through the
    /// proxy, runs the post-response script, evaluates assertions, extracts variables and may
    /// capture the body into the fixture cache. Setup failures return a result with StatusCode 0
    /// and send no HTTP request.
    /// </summary>
    private async Task<TestCaseExecutionResultDto> ExecuteTestCaseAsync(
        TestCase testCase,
        ExecuteTestSuiteCommand request,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        Dictionary<string, string> runtimeVariables,
        IReadOnlyDictionary<string, string>? dataVariables,
        FixtureCache fixtureCache,
        SchemaNullMode schemaNullMode,
        IReadOnlyDictionary<long, string> basePaths,
        IReadOnlyDictionary<long, PreResolvedAuth> preResolvedAuth,
        IReadOnlyDictionary<long, EndpointContractDto> endpointContracts,
        ReadOnlyTargetGuard readOnlyTarget,
        CancellationToken cancellationToken)
    {
        // No HTTP request is sent; the case fails with a fixed error and Passed false.
        if (testCase.RequestConfig is null)
        {
            return new TestCaseExecutionResultDto(
                StatusCode: 0,
                StatusText: "",
                Headers: new Dictionary<string, string>(),
                Body: null,
                ElapsedMilliseconds: 0,
                Error: "Test case has no request configuration.",
                ResolvedUrl: "",
                ResolvedMethod: "",
                UnresolvedVariables: null,
                Passed: false,
                AssertionResults: null,
                TestCaseId: testCase.PublicId,
                TestCaseName: testCase.Name);
        }

        // Spec base path for the linked endpoint, or null when the case has no link or no path was
        // preloaded for it.
        string? endpointBase = testCase.LinkedEndpointId.HasValue
            ? basePaths.GetValueOrDefault(testCase.LinkedEndpointId.Value)
            : null;

        // Prepare URL, headers and body via the shared request preparation service.
        var prepared = _requestPreparationService.PrepareRequest(
            testCase,
            envVariables,
            runtimeVariables,
            fixtureCache,
            resolveRelativeUrlAgainstBaseUrl: true,
            dataVariables: dataVariables,
            basePath: endpointBase);

        // Preparation failures come back as a finished result and are returned unchanged.
        if (prepared.FailureResult is not null)
            return prepared.FailureResult;

        var resolvedUrl = prepared.ResolvedUrl;
        var resolvedBody = prepared.ResolvedBody;
        var resolvedHeaders = prepared.ResolvedHeaders;
        var allUnresolved = prepared.AllUnresolved;

        // Integer division truncates, so TimeoutMs 2500 gives 2 seconds and 30000 gives 30.
        int timeoutSeconds = testCase.RequestConfig.TimeoutMs is not null
            ? testCase.RequestConfig.TimeoutMs.Value / 1000
            : DefaultTimeoutSeconds;

        // Apply the auth resolved for this run (if configured). NTLM credentials are passed
        // to the proxy separately rather than as a header.
        System.Net.NetworkCredential? ntlmCredentials = null;

        // Auth was resolved once for the whole run in Handle (PreResolveAuthAsync).
        var auth = preResolvedAuth[testCase.Id];
        // An error found during the run-wide pre-resolution fails this case here without sending a
        // request.
        if (auth.Error is not null)
            return AuthenticationFailed(auth.Error);

        // Any exception from applying auth becomes a failed case rather than failing the whole
        // run.
        try
        {
            var appliedAuth = await _testAuthApplicationService.ApplyResolvedAuthAsync(
                auth.Config,
                new TestAuthApplicationContext(
                    testCase.Id,
                    testCase.RequestConfig.Method,
                    resolvedUrl,
                    resolvedBody,
                    testCase.RequestConfig.ContentType,
                    resolvedHeaders,
                    request.AuthConfigOverride,
                    request.EnvironmentPublicId,
                    request.ProjectPublicId,
                    request.UserId,
                    timeoutSeconds,
                    readOnlyTarget),
                cancellationToken);

            // Auth may rewrite both headers and URL, so the proxy call and the result use the
            // values it returns.
            resolvedHeaders = appliedAuth.Headers;
            resolvedUrl = appliedAuth.Url;
            ntlmCredentials = appliedAuth.NtlmCredentials;
        }
        catch (Exception exAuth)
        {
            return AuthenticationFailed(exAuth.Message);
        }

        // Execute via the internal proxy
        var proxyResponse = await _httpProxyService.ExecuteRequestAsync(
            resolvedUrl,
            testCase.RequestConfig.Method,
            resolvedHeaders.Count > 0 ? resolvedHeaders : null,
            resolvedBody,
            timeoutSeconds,
            readOnlyTarget,
            cancellationToken,
            followRedirects: testCase.RequestConfig.FollowRedirects,
            verifySsl: testCase.RequestConfig.VerifySsl,
            ntlmCredentials: ntlmCredentials);

        // Run the post-response script before assertions. Script failure forces passed=false.
        var postScript = _requestPreparationService.RunPostResponseScript(
            testCase.RequestConfig,
            proxyResponse.StatusCode,
            proxyResponse.Headers,
            proxyResponse.Body,
            proxyResponse.ElapsedMilliseconds,
            proxyResponse.Error is not null,
            envVariables,
            runtimeVariables);

        // Evaluate assertions
        var evaluation = await _requestPreparationService.EvaluateResponseAsync(
            testCase,
            proxyResponse.StatusCode,
            proxyResponse.Headers,
            proxyResponse.Body,
            proxyResponse.ElapsedMilliseconds,
            proxyResponse.Error is not null,
            envVariables,
            runtimeVariables,
            fixtureCache,
            cancellationToken,
            dataVariables,
            schemaNullMode,
            endpointContracts);

        // The post-response script ran first on the same response, and evaluation received the
        // proxy-error flag, runtime variables, schema null mode and the preloaded contracts.
        var assertionResults = evaluation.AssertionResults;
        var allPassed = evaluation.Passed;

        // For example, when all assertions pass but the script fails, Passed becomes false and the
        // script's message replaces any proxy error in Error.
        if (postScript.ScriptFailure)
            allPassed = false;

        // Extract response values
        IReadOnlyDictionary<string, string>? extractedVariables = null;
        // Extraction is skipped on proxy errors, so a failed request adds no runtime variables.
        if (proxyResponse.Error is null && testCase.ResponseExtractions.Count > 0)
        {
            extractedVariables = _responseExtractionService.ExtractValues(
                testCase.ResponseExtractions,
                proxyResponse.StatusCode,
                proxyResponse.Headers,
                proxyResponse.Body);
        }

        // Capture response body into shared fixture cache for subsequent test cases in this suite.
        if (proxyResponse.Error is null
            && !string.IsNullOrWhiteSpace(testCase.CaptureToFixtureName)
            && !string.IsNullOrWhiteSpace(proxyResponse.Body))
        {
            // Only JSON bodies are captured, and a body of literal null parses to a null node and
            // is skipped. MergeCapture changes the shared cache, so later cases and later
            // iterations see the captured values.
            try
            {
                var parsedResponse = System.Text.Json.Nodes.JsonNode.Parse(proxyResponse.Body);
                if (parsedResponse is not null)
                    fixtureCache.MergeCapture(testCase.CaptureToFixtureName!, parsedResponse);
            }
            catch (JsonException) { /* non-JSON response, skip capture */ }
        }

        // Compute response size from actual body bytes
        long? responseSizeBytes = proxyResponse.Body is not null
            ? System.Text.Encoding.UTF8.GetByteCount(proxyResponse.Body)
            : null;

        // Detect "endpoint not implemented" responses; skipped when the post-response script failed.
        bool isNotImplemented = !postScript.ScriptFailure
            && NotImplementedDetector.IsNotImplemented(testCase, proxyResponse.StatusCode, proxyResponse.Error is not null);

        // ResponseSizeBytes is the UTF-8 byte count, not the character count, so a body "é" counts
        // as 2 bytes. IsBlocked comes from the read-only guard for this method and IsPending from
        // the not-implemented check.
        return new TestCaseExecutionResultDto(
            StatusCode: proxyResponse.StatusCode,
            StatusText: proxyResponse.StatusText,
            Headers: proxyResponse.Headers,
            Body: proxyResponse.Body,
            ElapsedMilliseconds: proxyResponse.ElapsedMilliseconds,
            Error: postScript.ScriptFailure ? postScript.ScriptFailureMessage : proxyResponse.Error,
            ResolvedUrl: resolvedUrl,
            ResolvedMethod: testCase.RequestConfig.Method.ToUpperInvariant(),
            UnresolvedVariables: allUnresolved.Count > 0 ? allUnresolved : null,
            Passed: allPassed,
            AssertionResults: assertionResults,
            TestCaseId: testCase.PublicId,
            TestCaseName: testCase.Name,
            ExtractedVariables: extractedVariables,
            PreRequestScriptOutput: prepared.PreRequestScriptOutput,
            PreRequestScriptError: prepared.PreRequestScriptError,
            PostResponseScriptOutput: postScript.Output,
            PostResponseScriptError: postScript.Error,
            ResolvedHeaders: new Dictionary<string, string>(resolvedHeaders),
            ResolvedBody: resolvedBody,
            ResponseSizeBytes: responseSizeBytes,
            IsPending: isNotImplemented,
            ConsumedVariables: prepared.ConsumedVariables,
            IsBlocked: readOnlyTarget.Blocks(testCase.RequestConfig.Method));

        // A local function declared after the return but callable before it. It reads resolvedUrl
        // and resolvedHeaders at call time, so when auth throws before reassigning them it reports
        // the prepared values.
        TestCaseExecutionResultDto AuthenticationFailed(string message) => new TestCaseExecutionResultDto(
            StatusCode: 0, StatusText: "",
            Headers: new Dictionary<string, string>(),
            Body: null, ElapsedMilliseconds: 0,
            Error: $"Authentication failed: {message}",
            ResolvedUrl: resolvedUrl, ResolvedMethod: testCase.RequestConfig.Method.ToUpperInvariant(),
            ResolvedBody: resolvedBody,
            ResolvedHeaders: new Dictionary<string, string>(resolvedHeaders),
            UnresolvedVariables: allUnresolved.Count > 0 ? allUnresolved : null, Passed: false,
            AssertionResults: null,
            PreRequestScriptOutput: prepared.PreRequestScriptOutput,
            PreRequestScriptError: prepared.PreRequestScriptError,
            ConsumedVariables: prepared.ConsumedVariables,
            TestCaseId: testCase.PublicId,
            TestCaseName: testCase.Name);
    }
}
