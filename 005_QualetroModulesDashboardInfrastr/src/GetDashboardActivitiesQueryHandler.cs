/*
 * Assembles one organization's recent activity feed by querying projects, then collecting up to
 * three kinds of events (published spec versions, mainline endpoint creations and finished test
 * runs) scoped to those project ids. Each source helper returns ActivityDraft records that pair a
 * DTO with the raw internal creator id. Handle merges the drafts, sorts them newest first and cuts
 * the page to the requested limit. Only then does it resolve creators through the identity module
 * and copy public user details onto each DTO.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Dashboard.Application.Queries.GetDashboardActivities;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

/// <summary>
/// Builds the dashboard activity feed from three sources:
///  1. Test runs that completed (passed or failed), from the Testing module.
///  2. Endpoint creations, from API Design.
///  3. Published spec versions, from API Design.
/// These are emitted as <see cref="ActivityDto"/> records. Actor details
/// (UserId/UserName/UserAvatar) are filled in once the merged page is known.
///
/// To avoid N+1 user lookups, the handler batches a single Identity query for the
/// distinct set of `CreatedBy` IDs on the returned page instead of hydrating per-row.
/// </summary>
public class GetDashboardActivitiesQueryHandler : IQueryHandler<GetDashboardActivitiesQuery, ActivityListDto>
{
    /// <summary>
    /// Only Handle uses this context, to resolve the organization's projects; every later query is
    /// scoped by the ids it returns.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ApiDesignDbContext _apiDesignDbContext;
    private readonly TestingDbContext _testingDbContext;
    /// <summary>
    /// Maps the internal CreatedBy ids held in drafts to public user ids, names and avatars.
    /// </summary>
    private readonly IIdentityModule _identityModule;

    public GetDashboardActivitiesQueryHandler(
        ProjectsDbContext projectsDbContext,
        ApiDesignDbContext apiDesignDbContext,
        TestingDbContext testingDbContext,
        IIdentityModule identityModule)
    {
        _projectsDbContext = projectsDbContext;
        _apiDesignDbContext = apiDesignDbContext;
        _testingDbContext = testingDbContext;
        _identityModule = identityModule;
    }

    /// <summary>
    /// An empty or null Types array selects every source. Any other value enables only the sources
    /// whose type strings it contains, so unknown strings select nothing and yield an empty list.
    /// </summary>
    public async Task<ActivityListDto> Handle(GetDashboardActivitiesQuery request, CancellationToken cancellationToken)
    {
        // Soft-deleted projects are dropped here, so their specs, suites and runs never reach the
        // feed even if those rows are not deleted themselves.
        var projectsQuery = _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.OrganizationId == request.OrganizationId && !p.IsDeleted);

        // A project filter that matches nothing in the organization leaves the list empty and hits
        // the early return below.
        if (request.ProjectPublicId.HasValue)
        {
            projectsQuery = projectsQuery.Where(p => p.PublicId == request.ProjectPublicId.Value);
        }

        var projects = await projectsQuery
            .Select(p => new ProjectInfo(p.Id, p.PublicId, p.Name))
            .ToListAsync(cancellationToken);

        var projectIds = projects.Select(p => p.Id).ToList();
        // No visible projects means no source query and no identity call; the result is an empty
        // list with a count of 0.
        if (projectIds.Count == 0)
        {
            return new ActivityListDto([], 0);
        }

        // Every helper indexes this by project id without a check. That works because each source
        // row is filtered to projectIds, so the key is always present.
        var projectLookup = projects.ToDictionary(p => p.Id);
        var allActivities = new List<ActivityDraft>();
        var types = request.Types;
        // Computed once so each source check below can short-circuit on "everything requested."
        var allTypes = types is null || types.Length == 0;

        // The test-run query uses its own DbContext, so it is started first and awaited
        // after the API Design queries, which share one context and run one after another.
        var testRunsTask = (allTypes || types!.Contains("test_run_completed") ||
                            types.Contains("test_run_failed"))
            ? GetTestRunActivitiesAsync(projectIds, projectLookup, types, cancellationToken)
            : null;

        // Example: Types = ["test_run_failed"] starts only the test-run task and skips both API
        // Design branches.
        if (allTypes || types!.Contains("version_published"))
        {
            var versionActivities = await GetVersionPublishedActivitiesAsync(
                projectIds, projectLookup, cancellationToken);
            allActivities.AddRange(versionActivities);
        }

        if (allTypes || types!.Contains("endpoint_created"))
        {
            var endpointActivities = await GetEndpointActivitiesAsync(projectIds, projectLookup, cancellationToken);
            allActivities.AddRange(endpointActivities);
        }

        if (testRunsTask is not null)
        {
            var testRunActivities = await testRunsTask;
            allActivities.AddRange(testRunActivities);
        }

        // Shape-able result; actor hydration happens after the merged slice is known.
        var totalCount = allActivities.Count;
        // totalCount is taken before Take, so it counts drafts, not page rows. Each source
        // pre-fetches at most 50 rows, so it never exceeds 150. OrderByDescending is stable, so
        // items with equal timestamps stay in the order they were added: versions, then endpoints,
        // then test runs.
        var page = allActivities
            .OrderByDescending(d => d.Dto.CreatedAt)
            .Take(request.Limit)
            .ToList();

        // Collect distinct actor IDs and resolve them all via one IIdentityModule call.
        var actorIds = page
            .Where(d => d.ActorUserId.HasValue)
            .Select(d => d.ActorUserId!.Value)
            .Distinct()
            .ToList();

        // The call is made even when actorIds is empty, for example when no draft on the page has
        // a creator.
        var users = await _identityModule.GetUsersByIdsAsync(actorIds, cancellationToken);
        var usersById = users.ToDictionary(u => u.Id);

        // A draft keeps its null user fields when it has no creator or the id is missing from the
        // returned users. The DTO is never dropped.
        var enriched = page.Select(d =>
        {
            if (d.ActorUserId is { } actorId && usersById.TryGetValue(actorId, out var user))
            {
                return d.Dto with
                {
                    UserId = user.PublicId,
                    UserName = user.Name,
                    UserAvatar = user.AvatarUrl,
                };
            }
            return d.Dto;
        }).ToList();

        return new ActivityListDto(enriched, totalCount);
    }

    /// <summary>
    /// Builds "version_published" drafts. The activity time is PublishedAt, not the row's creation
    /// time, and the actor is whoever created the version row.
    /// </summary>
    private async Task<List<ActivityDraft>> GetVersionPublishedActivitiesAsync(
        List<long> projectIds,
        Dictionary<long, ProjectInfo> projectLookup,
        CancellationToken cancellationToken)
    {
        // Spec versions with Status=Published AND PublishedAt != null. Join via the
        // ApiSpecification for the project FK.
        var specIds = await _apiDesignDbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => projectIds.Contains(s.ProjectId) && !s.IsDeleted)
            .Select(s => new { s.Id, s.ProjectId, s.Name })
            .ToListAsync(cancellationToken);

        // Despite its name this is a list. EF translates its Contains into an IN filter on the
        // version query.
        var specIdsSet = specIds.Select(s => s.Id).ToList();
        if (specIdsSet.Count == 0) return new List<ActivityDraft>();

        var specLookup = specIds.ToDictionary(s => s.Id);

        // Sorting before Take(50) makes the cap keep the 50 most recently published versions
        // across all specs, rather than 50 per spec.
        var versions = await _apiDesignDbContext.SpecVersions
            .AsNoTracking()
            .Where(v => specIdsSet.Contains(v.ApiSpecificationId)
                && v.Status == ApiDesign.Domain.Enums.VersionStatus.Published
                && v.PublishedAt.HasValue
                && !v.IsDeleted)
            .OrderByDescending(v => v.PublishedAt)
            .Take(50) // Bounded pre-fetch per source.
            .Select(v => new
            {
                v.PublicId,
                v.VersionNumber,
                v.ApiSpecificationId,
                v.PublishedAt,
                v.CreatedBy,
            })
            .ToListAsync(cancellationToken);

        // Example: spec "Orders" with VersionNumber 2 gives the description "Published Orders v2".
        // Both lookups are guaranteed hits because versions were filtered to specIdsSet and specs
        // to projectIds.
        return versions.Select(v =>
        {
            var spec = specLookup[v.ApiSpecificationId];
            var project = projectLookup[spec.ProjectId];
            return new ActivityDraft(new ActivityDto(
                v.PublicId,
                "version_published",
                $"Published {spec.Name} v{v.VersionNumber}",
                null,
                project.PublicId,
                project.Name,
                null,
                null,
                null,
                v.PublishedAt!.Value,
                null),
                ActorUserId: v.CreatedBy);
        }).ToList();
    }

    /// <summary>
    /// Receives the raw types array because it must decide between passed and failed runs on its
    /// own. Handle only knows that at least one of the two was requested.
    /// </summary>
    private async Task<List<ActivityDraft>> GetTestRunActivitiesAsync(
        List<long> projectIds,
        Dictionary<long, ProjectInfo> projectLookup,
        string[]? types,
        CancellationToken cancellationToken)
    {
        var testSuites = await _testingDbContext.TestSuites
            .AsNoTracking()
            .Where(ts => projectIds.Contains(ts.ProjectId) && !ts.IsDeleted)
            .Select(ts => new { ts.Id, ts.ProjectId, ts.Name })
            .ToListAsync(cancellationToken);

        var testSuiteIds = testSuites.Select(ts => ts.Id).ToList();
        if (testSuiteIds.Count == 0) return new List<ActivityDraft>();

        var suiteLookup = testSuites.ToDictionary(ts => ts.Id);

        // These two flags repeat Handle's empty-means-all rule so the method gives the same answer
        // when called alone.
        var wantsCompleted = types is null || types.Length == 0 || types.Contains("test_run_completed");
        var wantsFailed = types is null || types.Length == 0 || types.Contains("test_run_failed");
        // Unreachable from Handle, which only starts this task when one of the two types is
        // present. It keeps the method correct for direct callers.
        if (!wantsCompleted && !wantsFailed) return new List<ActivityDraft>();

        var query = _testingDbContext.TestRuns
            .AsNoTracking()
            .Where(r => testSuiteIds.Contains(r.TestSuiteId) && !r.IsDeleted && r.CompletedAt.HasValue);

        // Runs with any status other than Passed or Failed never appear, even when CompletedAt is
        // set.
        if (wantsCompleted && wantsFailed)
        {
            query = query.Where(r => r.Status == TestRunStatus.Passed || r.Status == TestRunStatus.Failed);
        }
        else if (wantsCompleted)
        {
            query = query.Where(r => r.Status == TestRunStatus.Passed);
        }
        else
        {
            query = query.Where(r => r.Status == TestRunStatus.Failed);
        }

        // The 50-row cap applies after the status filter. Asking for failed runs only can
        // therefore return older failures that would otherwise be pushed out by newer passes.
        var testRuns = await query
            .OrderByDescending(r => r.CompletedAt)
            .Take(50)
            .Select(r => new
            {
                r.PublicId,
                r.TestSuiteId,
                r.Status,
                r.PassedCases,
                r.FailedCases,
                r.TotalCases,
                r.CompletedAt,
                r.CreatedBy,
            })
            .ToListAsync(cancellationToken);

        // Example: suite "Auth" with FailedCases = 3 gives the description `Test suite "Auth"
        // failed (3 failures)`. The case counts are also placed in the DTO's metadata dictionary
        // under camelCase keys.
        return testRuns.Select(r =>
        {
            var suite = suiteLookup[r.TestSuiteId];
            var project = projectLookup[suite.ProjectId];
            // Only Passed and Failed can reach this point because of the status filter, so the
            // binary choice covers every row.
            var type = r.Status == TestRunStatus.Passed
                ? "test_run_completed"
                : "test_run_failed";
            var description = r.Status == TestRunStatus.Passed
                ? $"Test suite \"{suite.Name}\" passed"
                : $"Test suite \"{suite.Name}\" failed ({r.FailedCases} failures)";

            return new ActivityDraft(new ActivityDto(
                r.PublicId,
                type,
                description,
                null,
                project.PublicId,
                project.Name,
                null,
                null,
                null,
                r.CompletedAt!.Value,
                new Dictionary<string, object>
                {
                    ["passedCases"] = r.PassedCases,
                    ["failedCases"] = r.FailedCases,
                    ["totalCases"] = r.TotalCases,
                }),
                ActorUserId: r.CreatedBy);
        }).ToList();
    }

    /// <summary>
    /// Repeats the specification query from the version helper on the shared context, because the
    /// two helpers run independently and each may run without the other.
    /// </summary>
    private async Task<List<ActivityDraft>> GetEndpointActivitiesAsync(
        List<long> projectIds,
        Dictionary<long, ProjectInfo> projectLookup,
        CancellationToken cancellationToken)
    {
        var specIds = await _apiDesignDbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => projectIds.Contains(s.ProjectId) && !s.IsDeleted)
            .Select(s => new { s.Id, s.ProjectId })
            .ToListAsync(cancellationToken);

        var specIdsList = specIds.Select(s => s.Id).ToList();
        // Built before the empty check, which is harmless: an empty list just yields an empty
        // dictionary.
        var specToProjectLookup = specIds.ToDictionary(s => s.Id, s => s.ProjectId);

        if (specIdsList.Count == 0) return new List<ActivityDraft>();

        // Rows with a BranchId are skipped, so only mainline endpoints count. Creation time drives
        // both the ordering and the 50-row cap.
        var endpoints = await _apiDesignDbContext.Endpoints
            .AsNoTracking()
            .Where(e => specIdsList.Contains(e.ApiSpecificationId)
                && !e.IsDeleted
                && e.BranchId == null) // Mainline endpoints only
            .OrderByDescending(e => e.CreatedAt)
            .Take(50)
            .Select(e => new
            {
                e.PublicId,
                e.Method,
                e.Path,
                e.ApiSpecificationId,
                e.CreatedAt,
                e.CreatedBy,
            })
            .ToListAsync(cancellationToken);

        // Example: Method "GET" and Path "/orders" give the description "Added endpoint GET
        // /orders". The two dictionary lookups cannot miss, for the same filtering reasons as in
        // the version helper.
        return endpoints.Select(e =>
        {
            var projectId = specToProjectLookup[e.ApiSpecificationId];
            var project = projectLookup[projectId];
            return new ActivityDraft(new ActivityDto(
                e.PublicId,
                "endpoint_created",
                $"Added endpoint {e.Method} {e.Path}",
                null,
                project.PublicId,
                project.Name,
                null,
                null,
                null,
                e.CreatedAt,
                null),
                ActorUserId: e.CreatedBy);
        }).ToList();
    }

    /// <summary>
    /// Keeps the internal key used for joins next to the public id and name copied into each DTO.
    /// </summary>
    private record ProjectInfo(long Id, Guid PublicId, string Name);

    /// <summary>
    /// Carries the internal creator id beside the DTO until the identity lookup turns it into
    /// public user fields. Handle returns only the DTO.
    /// </summary>
    private record ActivityDraft(ActivityDto Dto, long? ActorUserId);
}
