/*
 * Maps a resource kind and its public GUID to the owning project's numeric id, scoped to one
 * organisation, by running one EF Core query per request. ResolveProjectIdAsync picks a static
 * query builder for the kind, awaits FirstOrDefaultAsync on it, and returns the projected id, or
 * null when no live row matches. Each builder only composes an untracked IQueryable<long?> and
 * runs nothing, so it can also be executed or extended outside this class. The only state shared
 * between the dispatcher and the builders is the injected TestingDbContext, which is handed to
 * each builder as an argument. A pre-test step id is tried against two builders in turn, so it can
 * cost two round trips.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Embedded-world <see cref="ISubResourceProjectResolver"/> for the
/// Testing module.
///
/// <para>
/// <c>TestSuite</c>, <c>TestScenario</c> and <c>ScriptSnippet</c> carry a
/// denormalised <c>ProjectId</c> and resolve in one org-filtered lookup.
/// The other types reach their project through a chain of required
/// navigations (<c>TestCase</c>, <c>ScenarioStep</c>, <c>ScenarioRun</c>,
/// <c>TestRun</c>, <c>TestResult</c>, <c>Assertion</c>,
/// <c>RequestHeader</c>, <c>ResponseExtraction</c>, <c>TestSchedule</c>,
/// <c>TestDataSet</c>, <c>SharedReport</c>). A pre-test step is resolved
/// as a test suite first and as a test case otherwise.
/// </para>
///
/// <para>
/// The lookups project a single <c>Nullable&lt;long&gt;</c> through the
/// full chain to the project, applying every in-chain
/// <c>OrganizationId</c> and <c>!IsDeleted</c> filter.
/// </para>
/// </summary>
[ResolvesProjectResource(
    ProjectScopedResource.TestSuite,
    ProjectScopedResource.TestCase,
    ProjectScopedResource.TestScenario,
    ProjectScopedResource.ScenarioStep,
    ProjectScopedResource.ScenarioRun,
    ProjectScopedResource.TestRun,
    ProjectScopedResource.TestResult,
    ProjectScopedResource.Assertion,
    ProjectScopedResource.TestRequestHeader,
    ProjectScopedResource.ResponseExtraction,
    ProjectScopedResource.TestSchedule,
    ProjectScopedResource.TestDataSet,
    ProjectScopedResource.TestReport,
    ProjectScopedResource.ScriptSnippet,
    ProjectScopedResource.PreTestStep)]
public sealed class TestingSubResourceProjectResolver : ISubResourceProjectResolver
{
    /// <summary>
    /// Context that every lookup runs against. All builders call AsNoTracking, so resolving a
    /// project id attaches no entities to this context's change tracker and leaves nothing for a
    /// later SaveChanges to pick up.
    /// </summary>
    private readonly TestingDbContext _db;

    /// <summary>
    /// Receives the Testing module's context from the caller, typically dependency injection. It
    /// does no other setup, so the instance is ready as soon as it is constructed, and its lifetime
    /// is bounded by the lifetime of the context it holds.
    /// </summary>
    public TestingSubResourceProjectResolver(TestingDbContext db)
    {
        // The builders are static and take the context as a parameter. This field is the only link
        // between an instance and the queries, and every arm of the dispatcher passes it through
        // unchanged.
        _db = db;
    }

    /// <summary>
    /// Each arm builds a query for the given kind and awaits FirstOrDefaultAsync with the caller's
    /// token, so every lookup can be cancelled. A null result means no row with that public id is
    /// live in the organisation, or some entity in its chain is deleted or belongs elsewhere;
    /// callers cannot tell these cases apart. The PreTestStep arm runs the test-case query only
    /// when the test-suite query yields null. For example, an id that matches a live suite returns
    /// that suite's ProjectId without touching TestCases. An id that matches only a deleted suite
    /// and a live case falls through and returns the case's suite ProjectId. A kind with no arm
    /// throws NotSupportedException instead of returning null, which keeps an unsupported kind
    /// distinct from a resource that was not found.
    /// </summary>
    public async Task<long?> ResolveProjectIdAsync(
        ProjectScopedResource resource,
        Guid publicId,
        long organizationId,
        CancellationToken ct = default)
        => resource switch
        {
            ProjectScopedResource.TestSuite
                => await BuildTestSuiteQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.TestCase
                => await BuildTestCaseQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.TestScenario
                => await BuildTestScenarioQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.ScenarioStep
                => await BuildScenarioStepQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.ScenarioRun
                => await BuildScenarioRunQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.TestRun
                => await BuildTestRunQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.TestResult
                => await BuildTestResultQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.Assertion
                => await BuildAssertionQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.TestRequestHeader
                => await BuildTestRequestHeaderQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.ResponseExtraction
                => await BuildResponseExtractionQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.TestSchedule
                => await BuildTestScheduleQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.TestDataSet
                => await BuildTestDataSetQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.TestReport
                => await BuildSharedTestReportQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.ScriptSnippet
                => await BuildScriptSnippetQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct),
            ProjectScopedResource.PreTestStep
                => await BuildTestSuiteQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct)
                   ?? await BuildTestCaseQuery(_db!, publicId, organizationId).FirstOrDefaultAsync(ct),
            _ => throw new NotSupportedException(
                $"{nameof(TestingSubResourceProjectResolver)} does not resolve {resource}."),
        };

    /// <summary>
    /// TestSuite carries its own ProjectId, so it needs a single filtered lookup with no join. The
    /// cast to long? in the projection matters: FirstOrDefaultAsync on an empty result then gives
    /// null rather than 0, which is how the dispatcher reports that nothing was found. The returned
    /// IQueryable has not been executed. The dispatcher also reuses this builder as the first
    /// attempt when resolving a pre-test step.
    /// </summary>
    public static IQueryable<long?> BuildTestSuiteQuery(TestingDbContext db, Guid publicId, long organizationId)
        => db.TestSuites
            .AsNoTracking()
            .Where(s => s.PublicId == publicId
                     && s.OrganizationId == organizationId
                     && !s.IsDeleted)
            .Select(s => (long?)s.ProjectId);

    /// <summary>
    /// A test case has no ProjectId of its own and takes it from its suite. Both the case and the
    /// suite must match the organisation and be undeleted; a live case under a deleted suite yields
    /// null rather than the suite's project. EF Core translates the navigation into a join in the
    /// generated SQL. The dispatcher uses this builder for TestCase and as the fallback for a
    /// pre-test step whose id matched no live suite.
    /// </summary>
    public static IQueryable<long?> BuildTestCaseQuery(TestingDbContext db, Guid publicId, long organizationId)
        => db.TestCases
            .AsNoTracking()
            .Where(c => c.PublicId == publicId
                     && c.OrganizationId == organizationId
                     && !c.IsDeleted
                     && c.TestSuite.OrganizationId == organizationId
                     && !c.TestSuite.IsDeleted)
            .Select(c => (long?)c.TestSuite.ProjectId);

    /// <summary>
    /// TestScenario, like TestSuite, carries a denormalised ProjectId and resolves without a join.
    /// The step and run builders that reach a project through a scenario do not call this method.
    /// Each repeats the scenario's organisation and deletion filters inline on its own navigation,
    /// so a change to the rules here has to be mirrored in those builders.
    /// </summary>
    public static IQueryable<long?> BuildTestScenarioQuery(TestingDbContext db, Guid publicId, long organizationId)
        => db.TestScenarios
            .AsNoTracking()
            .Where(s => s.PublicId == publicId
                     && s.OrganizationId == organizationId
                     && !s.IsDeleted)
            .Select(s => (long?)s.ProjectId);

    // 1-level chain: ScenarioStep → TestScenario.ProjectId
    public static IQueryable<long?> BuildScenarioStepQuery(TestingDbContext db, Guid publicId, long organizationId)
        => db.ScenarioSteps
            .AsNoTracking()
            .Where(st => st.PublicId == publicId
                      && st.OrganizationId == organizationId
                      && !st.IsDeleted
                      && st.TestScenario.OrganizationId == organizationId
                      && !st.TestScenario.IsDeleted)
            .Select(st => (long?)st.TestScenario.ProjectId);

    // 1-level chain: ScenarioRun → TestScenario.ProjectId
    public static IQueryable<long?> BuildScenarioRunQuery(TestingDbContext db, Guid publicId, long organizationId)
        => db.TestScenarioRuns
            .AsNoTracking()
            .Where(r => r.PublicId == publicId
                      && r.OrganizationId == organizationId
                      && !r.IsDeleted
                      && r.TestScenario.OrganizationId == organizationId
                      && !r.TestScenario.IsDeleted)
            .Select(r => (long?)r.TestScenario.ProjectId);

    // 1-level chain: TestRun → TestSuite.ProjectId
    public static IQueryable<long?> BuildTestRunQuery(TestingDbContext db, Guid publicId, long organizationId)
        => db.TestRuns
            .AsNoTracking()
            .Where(r => r.PublicId == publicId
                      && r.OrganizationId == organizationId
                      && !r.IsDeleted
                      && r.TestSuite.OrganizationId == organizationId
                      && !r.TestSuite.IsDeleted)
            .Select(r => (long?)r.TestSuite.ProjectId);

    // 2-level chain: TestResult → TestRun → TestSuite.ProjectId
    public static IQueryable<long?> BuildTestResultQuery(TestingDbContext db, Guid publicId, long organizationId)
        => db.TestResults
            .AsNoTracking()
            .Where(r => r.PublicId == publicId
                      && r.OrganizationId == organizationId
                      && !r.IsDeleted
                      && r.TestRun.OrganizationId == organizationId
                      && !r.TestRun.IsDeleted
                      && r.TestRun.TestSuite.OrganizationId == organizationId
                      && !r.TestRun.TestSuite.IsDeleted)
            .Select(r => (long?)r.TestRun.TestSuite.ProjectId);

    // 2-level chain: Assertion → TestCase → TestSuite.ProjectId
    public static IQueryable<long?> BuildAssertionQuery(TestingDbContext db, Guid publicId, long organizationId)
        => db.Assertions
            .AsNoTracking()
            .Where(a => a.PublicId == publicId
                      && a.OrganizationId == organizationId
                      && !a.IsDeleted
                      && a.TestCase.OrganizationId == organizationId
                      && !a.TestCase.IsDeleted
                      && a.TestCase.TestSuite.OrganizationId == organizationId
                      && !a.TestCase.TestSuite.IsDeleted)
            .Select(a => (long?)a.TestCase.TestSuite.ProjectId);

    // 3-level chain: RequestHeader → RequestConfig → TestCase → TestSuite.ProjectId
    // Every link in the chain is checked for IsDeleted and for the
    // organisation, so a header never stays reachable through a deleted
    // parent chain.
    public static IQueryable<long?> BuildTestRequestHeaderQuery(TestingDbContext db, Guid publicId, long organizationId)
        => db.RequestHeaders
            .AsNoTracking()
            .Where(h => h.PublicId == publicId
                      && h.OrganizationId == organizationId
                      && !h.IsDeleted
                      && h.RequestConfig.OrganizationId == organizationId
                      && !h.RequestConfig.IsDeleted
                      && h.RequestConfig.TestCase.OrganizationId == organizationId
                      && !h.RequestConfig.TestCase.IsDeleted
                      && h.RequestConfig.TestCase.TestSuite.OrganizationId == organizationId
                      && !h.RequestConfig.TestCase.TestSuite.IsDeleted)
            .Select(h => (long?)h.RequestConfig.TestCase.TestSuite.ProjectId);

    // 2-level chain: ResponseExtraction → TestCase → TestSuite.ProjectId
    public static IQueryable<long?> BuildResponseExtractionQuery(TestingDbContext db, Guid publicId, long organizationId)
        => db.ResponseExtractions
            .AsNoTracking()
            .Where(e => e.PublicId == publicId
                      && e.OrganizationId == organizationId
                      && !e.IsDeleted
                      && e.TestCase.OrganizationId == organizationId
                      && !e.TestCase.IsDeleted
                      && e.TestCase.TestSuite.OrganizationId == organizationId
                      && !e.TestCase.TestSuite.IsDeleted)
            .Select(e => (long?)e.TestCase.TestSuite.ProjectId);

    // 1-level chain: TestSchedule → TestSuite.ProjectId
    public static IQueryable<long?> BuildTestScheduleQuery(TestingDbContext db, Guid publicId, long organizationId)
        => db.TestSchedules
            .AsNoTracking()
            .Where(s => s.PublicId == publicId
                      && s.OrganizationId == organizationId
                      && !s.IsDeleted
                      && s.TestSuite.OrganizationId == organizationId
                      && !s.TestSuite.IsDeleted)
            .Select(s => (long?)s.TestSuite.ProjectId);

    // 1-level chain: TestDataSet → TestSuite.ProjectId
    public static IQueryable<long?> BuildTestDataSetQuery(TestingDbContext db, Guid publicId, long organizationId)
        => db.TestDataSets
            .AsNoTracking()
            .Where(d => d.PublicId == publicId
                      && d.OrganizationId == organizationId
                      && !d.IsDeleted
                      && d.TestSuite.OrganizationId == organizationId
                      && !d.TestSuite.IsDeleted)
            .Select(d => (long?)d.TestSuite.ProjectId);

    // 2-level chain: TestReport → TestRun → TestSuite.ProjectId
    public static IQueryable<long?> BuildSharedTestReportQuery(TestingDbContext db, Guid publicId, long organizationId)
        => db.SharedReports
            .AsNoTracking()
            .Where(r => r.PublicId == publicId
                      && r.OrganizationId == organizationId
                      && !r.IsDeleted
                      && r.TestRun.OrganizationId == organizationId
                      && !r.TestRun.IsDeleted
                      && r.TestRun.TestSuite.OrganizationId == organizationId
                      && !r.TestRun.TestSuite.IsDeleted)
            .Select(r => (long?)r.TestRun.TestSuite.ProjectId);

    // Direct: ScriptSnippet carries a denormalised ProjectId.
    public static IQueryable<long?> BuildScriptSnippetQuery(TestingDbContext db, Guid publicId, long organizationId)
        => db.ScriptSnippets
            .AsNoTracking()
            .Where(s => s.PublicId == publicId
                      && s.OrganizationId == organizationId
                      && !s.IsDeleted)
            .Select(s => (long?)s.ProjectId);
}
