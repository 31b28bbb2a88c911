using System.Text.Json;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationUsage;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Jobs;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Shared.Caching;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// 020's schedulers run once through the program: each Hangfire recurring job triggered by its key
/// on data made by the tools, the backfill services' work run once, and the header-policy cache
/// subscriber fed through the program's invalidation bus.
/// </summary>
[Collection(ProgramHost.Collection)]
public class VersionSchedulersTests(ProgramHost host)
{
    private const string WithSchema = """
        openapi: 3.0.3
        info: { title: Jobs, version: 1.0.0 }
        paths:
          /users:
            get:
              responses: { '200': { description: ok, content: { application/json: { schema: { $ref: '#/components/schemas/User' } } } } }
        components:
          schemas:
            User: { type: object, properties: { id: { type: string }, email: { type: string } } }
        """;

    internal static async Task<JsonElement> Ok(ProgramHost host, string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await host.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}\n{host.Log}");
        return json;
    }

    /// <summary>Runs <paramref name="body"/> on a new imported spec and its version 1.0.0, then deletes the spec.</summary>
    internal static async Task WithSpec(ProgramHost host, Func<string, string, Task> body, string content = WithSchema)
    {
        var specId = (await Ok(host, "import_spec", new() { ["content"] = content.Replace("title: Jobs", "title: Jobs " + Guid.NewGuid().ToString("N")) }))
            .GetProperty("specificationId").GetString()!;
        try
        {
            await body(specId, (await Ok(host, "get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0].GetProperty("id").GetString()!);
        }
        finally
        {
            await host.Call("delete_spec", new() { ["specId"] = specId });
        }
    }

    /// <summary>Polls the ApiDesign data until <paramref name="done"/> holds.</summary>
    internal static async Task Eventually(ProgramHost host, Func<ApiDesignDbContext, Task<bool>> done)
    {
        for (var i = 0; i < 100; i++)
        {
            using var scope = host.Services.CreateScope();
            if (await done(scope.ServiceProvider.GetRequiredService<ApiDesignDbContext>())) return;
            await Task.Delay(200);
        }
        Assert.Fail("The job did not do its work: " + host.Log);
    }

    private async Task Update(Func<ApiDesignDbContext, Task> change)
    {
        using var scope = host.Services.CreateScope();
        await change(scope.ServiceProvider.GetRequiredService<ApiDesignDbContext>());
    }

    private void Trigger(string jobKey) => host.Services.GetRequiredService<IRecurringJobManager>().Trigger(jobKey);

    [Fact]
    public async Task The_deprecation_jobs_move_an_approved_plan_into_its_grace_period_send_its_due_reminder_and_aggregate_its_usage() => await WithSpec(host, async (specId, versionId) =>
    {
        await Ok(host, "update_deprecation_policy", new() { ["minGracePeriodDays"] = 30, ["requireApproval"] = true, ["sendSunsetReminders"] = true, ["reminderDaysJson"] = "[60,7]" });
        await Ok(host, "publish_version", new() { ["specId"] = specId, ["versionId"] = versionId });
        var planId = (await Ok(host, "manage_deprecation_plan", new()
        {
            ["specId"] = specId, ["action"] = "create", ["entityType"] = "specVersion", ["entityId"] = versionId,
            ["sunsetAt"] = DateTime.UtcNow.Date.AddDays(40).ToString("yyyy-MM-ddT00:00:00Z"), ["migrationGuide"] = "Move to 2.0.0",
        })).GetProperty("id").GetString()!;
        await Ok(host, "review_deprecation_plan", new() { ["specId"] = specId, ["planId"] = planId, ["action"] = "approve" });
        long plan = 0;
        await Update(async db =>
        {
            plan = (await db.DeprecationPlans.IgnoreQueryFilters().SingleAsync(p => p.PublicId == Guid.Parse(planId))).Id;
            foreach (var consumer in new[] { "key-a", "key-a", "key-b" })
            {
                var entry = DeprecationUsageEntry.Create(plan, consumer, host.OrganizationId);
                db.Entry(entry).Property(e => e.Timestamp).CurrentValue = DateTimeOffset.UtcNow.AddHours(-2);
                db.Add(entry);
            }
            await db.SaveChangesAsync();
        });

        Trigger("apidesign-deprecation-phase-advancement-hourly");
        Trigger("apidesign-deprecation-sunset-reminder-hourly");
        Trigger("apidesign-deprecation-usage-aggregation-daily");
        await Eventually(host, db => db.DeprecationPlans.IgnoreQueryFilters().AnyAsync(p => p.Id == plan && p.Phase == DeprecationPhase.GracePeriod));
        await Eventually(host, db => db.DeprecationNotifications.IgnoreQueryFilters().AnyAsync(n => n.DeprecationPlanId == plan && n.NotificationType == "sunset_reminder_60d"));
        await Eventually(host, db => db.DeprecationUsageLogs.IgnoreQueryFilters().AnyAsync(l => l.DeprecationPlanId == plan && l.RequestCount == 3 && l.UniqueConsumerCount == 2));
        await Eventually(host, async db => !await db.DeprecationNotifications.IgnoreQueryFilters().AnyAsync(n => n.DeprecationPlanId == plan && n.NotificationType == "sunset_reminder_7d")
            && !await db.DeprecationUsageEntries.IgnoreQueryFilters().AnyAsync(e => e.DeprecationPlanId == plan));

        // In its grace period the plan may now be pushed on by hand.
        await Ok(host, "force_advance_deprecation", new() { ["specId"] = specId, ["entityType"] = "specVersion", ["entityId"] = versionId, ["justification"] = "Consumers moved" });
        await Eventually(host, db => db.DeprecationPlans.IgnoreQueryFilters().AnyAsync(p => p.Id == plan && p.Phase == DeprecationPhase.SunsetPhase));
    });

    [Fact]
    public async Task Usage_aggregated_over_two_runs_of_one_day_keeps_every_consumer_of_that_day() => await WithSpec(host, async (specId, versionId) =>
    {
        await Ok(host, "publish_version", new() { ["specId"] = specId, ["versionId"] = versionId });
        var planId = (await Ok(host, "manage_deprecation_plan", new()
        {
            ["specId"] = specId, ["action"] = "create", ["entityType"] = "specVersion", ["entityId"] = versionId,
            ["sunsetAt"] = DateTime.UtcNow.Date.AddDays(120).ToString("yyyy-MM-ddT00:00:00Z"), ["migrationGuide"] = "Move to 2.0.0",
        })).GetProperty("id").GetString()!;
        long plan = 0;
        var noon = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-3).AddHours(12), TimeSpan.Zero);
        async Task RunOn(params string[] consumers)
        {
            await Update(async db =>
            {
                plan = (await db.DeprecationPlans.IgnoreQueryFilters().SingleAsync(p => p.PublicId == Guid.Parse(planId))).Id;
                foreach (var consumer in consumers)
                {
                    var entry = DeprecationUsageEntry.Create(plan, consumer, host.OrganizationId);
                    db.Entry(entry).Property(e => e.Timestamp).CurrentValue = noon;
                    db.Add(entry);
                }
                await db.SaveChangesAsync();
            });
            Trigger("apidesign-deprecation-usage-aggregation-daily");
            await Eventually(host, async db => !await db.DeprecationUsageEntries.IgnoreQueryFilters().AnyAsync(e => e.DeprecationPlanId == plan));
        }

        await RunOn("key-a", "key-a", "key-b");
        await RunOn("key-c", "key-c", "key-c");
        var usage = await host.Send(new GetDeprecationUsageQuery(Guid.Parse(host.ProjectId), Guid.Parse(specId), Guid.Parse(versionId), "specVersion"));
        Assert.Equal((6, 3), (usage.TotalRequests, usage.TotalUniqueConsumers));
        Assert.Equal([new("key-c", 3), new("key-a", 2), new("key-b", 1)], usage.TopConsumers);
    });

    [Fact]
    public async Task A_scheduled_publish_that_came_due_is_published_by_its_job() => await WithSpec(host, async (specId, versionId) =>
    {
        var scheduled = await Ok(host, "schedule_publish", new() { ["specId"] = specId, ["versionId"] = versionId, ["scheduledFor"] = DateTime.UtcNow.AddDays(1).ToString("O") });
        var id = Guid.Parse(scheduled.GetProperty("scheduledPublishId").GetString()!);
        await Update(db => db.ScheduledPublishes.IgnoreQueryFilters().Where(s => s.PublicId == id).ExecuteUpdateAsync(s => s.SetProperty(x => x.ScheduledFor, DateTime.UtcNow.AddMinutes(-1))));

        Trigger("apidesign-scheduled-publish-minutely");
        await Eventually(host, async db => await db.ScheduledPublishes.IgnoreQueryFilters().AnyAsync(s => s.PublicId == id && s.Status == ScheduledPublishStatus.Executed));
        Assert.Equal("published", (await Ok(host, "get_version", new() { ["specId"] = specId, ["versionId"] = versionId })).GetProperty("status").GetString(), ignoreCase: true);
    });

    [Fact]
    public async Task The_governance_jobs_raise_a_stale_draft_alert_and_score_the_spec() => await WithSpec(host, async (specId, versionId) =>
    {
        long spec = 0;
        await Update(async db =>
        {
            spec = (await db.ApiSpecifications.IgnoreQueryFilters().SingleAsync(s => s.PublicId == Guid.Parse(specId))).Id;
            await db.SpecVersions.IgnoreQueryFilters().Where(v => v.PublicId == Guid.Parse(versionId))
                .ExecuteUpdateAsync(s => s.SetProperty(v => v.CreatedAt, DateTime.UtcNow.AddDays(-400)).SetProperty(v => v.ModifiedAt, DateTime.UtcNow.AddDays(-400)));
        });

        Trigger("apidesign-stale-draft-detection-hourly");
        Trigger("apidesign-governance-score-daily");
        await Eventually(host, async db =>
            await db.GovernanceAlerts.IgnoreQueryFilters().AnyAsync(a => a.ApiSpecificationId == spec && a.AlertType == GovernanceAlertType.StaleDraft && a.ResolvedAt == null)
            && await db.GovernanceSnapshots.IgnoreQueryFilters().AnyAsync(s => s.ApiSpecificationId == spec));
    });

    [Fact]
    public async Task The_backfill_services_fill_the_schemas_metadata_left_empty() => await WithSpec(host, async (specId, _) =>
    {
        long spec = 0;
        await Update(async db =>
        {
            spec = (await db.ApiSpecifications.IgnoreQueryFilters().SingleAsync(s => s.PublicId == Guid.Parse(specId))).Id;
            await db.Schemas.IgnoreQueryFilters().Where(s => s.ApiSpecificationId == spec)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.SearchablePropertyNames, (string?)null).SetProperty(x => x.StructureHash, (string?)null));
        });

        foreach (var service in host.Services.GetServices<IHostedService>().OfType<BackgroundService>()
                     .Where(s => s is SchemaSearchablePropertiesBackfillService or SchemaStructureMetadataBackfillService))
        {
            await service.StartAsync(CancellationToken.None);
            await service.ExecuteTask!;
        }

        await Update(async db =>
        {
            var schema = await db.Schemas.IgnoreQueryFilters().SingleAsync(s => s.ApiSpecificationId == spec);
            Assert.Contains("email", schema.SearchablePropertyNames);
            Assert.False(string.IsNullOrEmpty(schema.StructureHash));
        });
    });

    [Fact]
    public async Task A_header_policy_key_invalidated_on_the_bus_leaves_the_memory_cache()
    {
        var cache = host.Services.GetRequiredService<IMemoryCache>();
        var key = "headerpolicy:" + Guid.NewGuid();
        cache.Set(key, "resolved");
        await host.Services.GetRequiredService<ICacheInvalidationBus>().PublishAsync(HeaderPolicyCacheInvalidationSubscriber.Channel, key);
        for (var i = 0; i < 50 && cache.TryGetValue(key, out _); i++) await Task.Delay(100);
        Assert.False(cache.TryGetValue(key, out _));
    }
}
