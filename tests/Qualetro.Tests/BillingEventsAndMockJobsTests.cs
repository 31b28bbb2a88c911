using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Billing.Domain.Events;
using Qualetro.Modules.MockServer.Application.Queries.GetMockUsageCurrent;
using Qualetro.Modules.MockServer.Application.Queries.GetRequestLogDetail;
using Qualetro.Modules.MockServer.Application.Queries.GetRequestLogs;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Events;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// 001's project-lock handlers on the billing events that the billing service publishes (the test
/// publishes them, as the stand-in never does), and 015's mock schedulers' jobs run by the
/// program's Hangfire server.
/// </summary>
[Collection(ProgramHost.Collection)]
public class BillingEventsAndMockJobsTests(ProgramHost host)
{
    [Fact]
    public async Task Billing_events_lock_the_projects_past_the_plans_limit_and_unlock_them_when_a_plan_allows_them()
    {
        // On Pro, both creates pass the plan's project limit. The limit is applied only later, by
        // the events.
        host.PutOnPaidPlan(PlanTier.Pro);
        var over = new List<string>();
        for (var i = 0; i < 2; i++)
        {
            var (project, isError) = await host.Call("create_project", new() { ["name"] = "Over the limit " + i });
            Assert.False(isError, project.ToString());
            over.Add(project.GetProperty("id").GetString()!);
        }

        // The plan is switched before the event is published. Afterwards the seeded project stays
        // unlocked and over[1] is locked. over[0]'s state is not asserted.
        host.PutOnPaidPlan(PlanTier.Free);
        await host.Publish(new TrialExpiredEvent { OrganizationId = host.OrganizationId, TrialTier = PlanTier.Pro });
        Assert.False(await IsLocked(host.ProjectId));
        Assert.True(await IsLocked(over[1]));
        Assert.Equal("trial_expired", await LockReason(over[1]));

        // The host's plan is still Free here, yet the event's Pro tier unlocks the project.
        await host.Publish(new SubscriptionChangedEvent { OrganizationId = host.OrganizationId, OldPlanTier = "Free", NewPlanTier = "Pro", Status = "active" });
        Assert.False(await IsLocked(over[1]));

        // Cancelling locks over[1] again, with its own reason.
        await host.Publish(new SubscriptionCanceledEvent { OrganizationId = host.OrganizationId, PreviousPlanTier = "Pro", StripeSubscriptionId = "sub_1" });
        Assert.False(await IsLocked(host.ProjectId));
        Assert.True(await IsLocked(over[1]));
        Assert.Equal("subscription_canceled", await LockReason(over[1]));

        // Leaves the organization on Pro with its projects unlocked before the deletes.
        host.PutOnPaidPlan(PlanTier.Pro);
        await host.Publish(new SubscriptionChangedEvent { OrganizationId = host.OrganizationId, OldPlanTier = "Free", NewPlanTier = "Enterprise", Status = "active" });
        foreach (var id in over)
            await host.Call("delete_project", new() { ["projectId"] = id });
    }

    [Fact]
    public async Task The_mock_schedulers_jobs_aggregate_usage_and_remove_only_old_request_logs()
    {
        var (server, isError) = await host.Call("create_mock_server", new() { ["name"] = "Jobs Mock" });
        Assert.False(isError, server.ToString());
        long mockServerId, projectId;
        using (var scope = host.Services.CreateScope())
        {
            // Rows as the mock gateway (not in the first commit) writes them: two recent, one old.
            var db = scope.ServiceProvider.GetRequiredService<MockServerDbContext>();
            // The lookup skips the context's global query filters. The tool's answer carries only
            // the public id, so the internal ids come from this row.
            var mock = await db.MockServers.IgnoreQueryFilters().SingleAsync(m => m.PublicId == Guid.Parse(server.GetProperty("id").GetString()!));
            (mockServerId, projectId) = (mock.Id, mock.ProjectId);
            // Two usage records are made today and one 40 days ago. Forty days always falls in an
            // earlier month, so the current month's counter should read 2.
            db.AddRange(Usage(projectId, 0), Usage(projectId, 0), Usage(projectId, 40));
            // Only "/old", 40 days back, should fall to the retention job.
            db.AddRange(Log(db, mockServerId, "/recent", 0), Log(db, mockServerId, "/old", 40));
            await db.SaveChangesAsync();
        }

        var jobs = host.Services.GetRequiredService<IRecurringJobManager>();
        // Trigger only enqueues the recurring jobs. The program's Hangfire server runs them in the
        // background, hence the polling below.
        jobs.Trigger("mockserver-usage-aggregation-daily");
        jobs.Trigger("mockserver-request-log-retention-daily");

        // The counter is keyed by the current UTC year and month.
        var now = DateTime.UtcNow;
        await Eventually(async db =>
            await db.UsageCounters.IgnoreQueryFilters().AnyAsync(c => c.OrganizationId == host.OrganizationId && c.Year == now.Year && c.Month == now.Month && c.RequestCount == 2)
            && !await db.MockRequestLogs.AnyAsync(l => l.MockServerId == mockServerId && l.RequestPath == "/old"));
        using (var scope = host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<MockServerDbContext>();
            // Three usage records were added, and two remain after the jobs.
            Assert.Equal(2, await db.UsageRecords.IgnoreQueryFilters().CountAsync(r => r.ProjectId == projectId));
            Assert.Equal("/recent", (await db.MockRequestLogs.SingleAsync(l => l.MockServerId == mockServerId)).RequestPath);
        }

        // What the mock server's usage and log requests read of it.
        Assert.True((await host.Send(new GetMockUsageCurrentQuery(host.OrganizationId))).Used >= 2);
        var serverId = Guid.Parse(server.GetProperty("id").GetString()!);
        // Single: only the "/recent" log survived retention.
        var log = Assert.Single((await host.Send(new GetRequestLogsQuery(host.OrganizationId, serverId))).Items);
        Assert.Equal("/recent", (await host.Send(new GetRequestLogDetailQuery(host.OrganizationId, serverId, log.Id))).RequestPath);
        // An unknown log id makes the query throw.
        await Assert.ThrowsAnyAsync<Exception>(() => host.Send(new GetRequestLogDetailQuery(host.OrganizationId, serverId, Guid.NewGuid())));
        await host.Call("delete_mock_server", new() { ["mockServerId"] = server.GetProperty("id").GetString() });
    }

    private MockUsageRecord Usage(long projectId, int daysAgo)
    {
        var record = MockUsageRecord.Create(host.OrganizationId, projectId, "/items", "GET", 200, "rule", 3);
        // Create stamps the current time, so CreatedAt is backdated by reflection.
        typeof(MockUsageRecord).GetProperty(nameof(MockUsageRecord.CreatedAt))!.SetValue(record, DateTime.UtcNow.AddDays(-daysAgo));
        return record;
    }

    private static MockRequestLog Log(MockServerDbContext db, long mockServerId, string path, int daysAgo)
    {
        // The constructor is not public. The values are set through EF's entry because the
        // properties cannot be assigned from here.
        var log = (MockRequestLog)Activator.CreateInstance(typeof(MockRequestLog), nonPublic: true)!;
        var entry = db.Entry(log);
        entry.Property(l => l.MockServerId).CurrentValue = mockServerId;
        entry.Property(l => l.RequestMethod).CurrentValue = "GET";
        entry.Property(l => l.RequestPath).CurrentValue = path;
        entry.Property(l => l.ResponseStatusCode).CurrentValue = 200;
        entry.Property(l => l.Timestamp).CurrentValue = DateTime.UtcNow.AddDays(-daysAgo);
        return log;
    }

    /// <summary>
    /// Polls up to 100 times, 200 ms apart, which is about 20 seconds. Then it fails with the
    /// host's log. A new scope each round gives a fresh context, so no tracked entity from an
    /// earlier round is reused.
    /// </summary>
    private async Task Eventually(Func<MockServerDbContext, Task<bool>> done)
    {
        for (var i = 0; i < 100; i++)
        {
            using var scope = host.Services.CreateScope();
            if (await done(scope.ServiceProvider.GetRequiredService<MockServerDbContext>())) return;
            await Task.Delay(200);
        }
        Assert.Fail("The jobs did not run: " + host.Log);
    }

    private async Task<bool> IsLocked(string projectId) => (await Project(projectId)).IsLocked;

    private async Task<string?> LockReason(string projectId) => (await Project(projectId)).LockedReason;

    /// <summary>
    /// A fresh scope and AsNoTracking, so every read sees what the event handlers last saved.
    /// </summary>
    private async Task<Qualetro.Modules.Projects.Domain.Entities.Project> Project(string projectId)
    {
        using var scope = host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ProjectsDbContext>().Projects
            .IgnoreQueryFilters().AsNoTracking().SingleAsync(p => p.PublicId == Guid.Parse(projectId));
    }
}
