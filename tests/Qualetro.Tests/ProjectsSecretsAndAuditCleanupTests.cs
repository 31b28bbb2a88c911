using System.Text.Json;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Projects.Application.Queries.RevealEnvironmentVariable;
using Qualetro.Modules.Projects.Application.Queries.RevealOrgVariable;
using Qualetro.Modules.Projects.Application.Queries.RevealPersonalVariable;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// Projects' secret reveals through the program's mediator, with their audit entries, and the
/// program's AuditLogCleanupJob removing only the audit entries past their retention.
/// </summary>
[Collection(ProgramHost.Collection)]
public class ProjectsSecretsAndAuditCleanupTests(ProgramHost host)
{
    /// <summary>
    /// Makes one secret variable at each of the three scopes through the tools, then reads each
    /// back through its reveal query.
    /// </summary>
    [Fact]
    public async Task Secret_reveals_answer_the_plain_value_and_are_audited()
    {
        // Takes the first listed environment, so the host project must already have at least one.
        var (environments, _) = await host.Call("list_environments");
        var environmentId = environments.GetProperty("environments")[0].GetProperty("id").GetString()!;
        await host.Call("set_environment_variables", new() { ["environmentId"] = environmentId, ["variablesJson"] = """[{"key":"TOKEN","value":"env-s3cret","isSecret":true}]""" });
        var (variables, _) = await host.Call("get_environment_variables", new() { ["environmentId"] = environmentId });
        // The test takes the first listed variable to be the TOKEN it just set.
        var environmentVariable = Guid.Parse(variables.GetProperty("variables")[0].GetProperty("id").GetString()!);
        var (org, _) = await host.Call("manage_org_variable", new() { ["action"] = "create", ["key"] = "ORG_SECRET", ["value"] = "org-s3cret", ["isSecret"] = true });
        var (personal, _) = await host.Call("manage_personal_variable", new() { ["action"] = "create", ["environmentId"] = environmentId, ["key"] = "MINE", ["value"] = "my-s3cret", ["isSecret"] = true });
        var (project, environment) = (Guid.Parse(host.ProjectId), Guid.Parse(environmentId));

        Assert.Equal("env-s3cret", (await host.Send(new RevealEnvironmentVariableQuery(project, environment, environmentVariable, host.UserId))).Value);
        Assert.Equal("org-s3cret", (await host.Send(new RevealOrgVariableQuery(Id(org), host.OrganizationId))).Value);
        Assert.Equal("my-s3cret", (await host.Send(new RevealPersonalVariableQuery(project, environment, Id(personal), host.UserId))).Value);
        // Revealing an unknown variable id must fail. Any exception type is accepted.
        await Assert.ThrowsAnyAsync<Exception>(() => host.Send(new RevealEnvironmentVariableQuery(project, environment, Guid.NewGuid(), host.UserId)));

        // Only checks that the org and personal keys appear somewhere in the serialized log. The
        // shape of the entries is not checked.
        var (log, _) = await host.Call("get_secret_audit_log", new() { ["action"] = "revealed" });
        Assert.Contains("ORG_SECRET", log.ToString());
        Assert.Contains("MINE", log.ToString());
        // The org and personal variables are deleted because the host is shared by the whole
        // collection.
        await host.Call("manage_org_variable", new() { ["action"] = "delete", ["variableId"] = Id(org).ToString() });
        await host.Call("manage_personal_variable", new() { ["action"] = "delete", ["variableId"] = Id(personal).ToString() });
    }

    [Fact]
    public async Task Audit_log_cleanup_job_removes_only_the_entries_past_retention()
    {
        // Adds one aged and one fresh entry to each of the three audit stores. The ages are 40
        // days for security entries and 400 for the others. The job must drop every aged entry and
        // keep every fresh one, so each store's retention must fall between zero and those ages.
        using (var scope = host.Services.CreateScope())
        {
            var identity = scope.ServiceProvider.GetRequiredService<IdentityDbContext>();
            identity.SecurityAuditLogs.AddRange(Aged(Security("old"), 40), Security("recent"));
            await identity.SaveChangesAsync();
            var apiDesign = scope.ServiceProvider.GetRequiredService<ApiDesignDbContext>();
            apiDesign.ApiDesignAuditEntries.AddRange(Aged(Design("old"), 400), Design("recent"));
            await apiDesign.SaveChangesAsync();
            var projects = scope.ServiceProvider.GetRequiredService<ProjectsDbContext>();
            // The secret log's date is in Timestamp, not CreatedAt, so the property name is
            // passed.
            projects.SecretAuditLogs.AddRange(Aged(Secret("OLD_KEY"), 400, "Timestamp"), Secret("RECENT_KEY"));
            await projects.SaveChangesAsync();
        }

        // Runs the recurring job now by its id. The id must match the one the program registers.
        host.Services.GetRequiredService<IRecurringJobManager>().Trigger("audit-log-cleanup-daily");

        // Polls every 200 ms, up to 100 times (about 20 s).
        for (var i = 0; ; i++)
        {
            using var scope = host.Services.CreateScope();
            // Query filters are ignored so that a row hidden by a filter still counts. The old row
            // must really be gone.
            var secrets = await scope.ServiceProvider.GetRequiredService<ProjectsDbContext>().SecretAuditLogs.IgnoreQueryFilters()
                .Where(l => l.VariableKey == "OLD_KEY" || l.VariableKey == "RECENT_KEY").Select(l => l.VariableKey).ToListAsync();
            // The secret store is the signal. The other two stores are asserted once, on the
            // expectation that by then the same run has cleaned them too.
            if (secrets.SequenceEqual(["RECENT_KEY"]))
            {
                var security = await scope.ServiceProvider.GetRequiredService<IdentityDbContext>().SecurityAuditLogs.IgnoreQueryFilters()
                    .Where(l => l.EventType == "cleanup.test").Select(l => l.Action).ToListAsync();
                Assert.Equal(["recent"], security);
                var design = await scope.ServiceProvider.GetRequiredService<ApiDesignDbContext>().ApiDesignAuditEntries.IgnoreQueryFilters()
                    .Where(e => e.EntityType == "cleanup.test").Select(e => e.Action).ToListAsync();
                Assert.Equal(["recent"], design);
                return;
            }
            // After 100 polls the test fails with the host log attached.
            Assert.True(i < 100, "The cleanup job did not run: " + host.Log);
            await Task.Delay(200);
        }
    }

    private static Guid Id(JsonElement created) => Guid.Parse(created.GetProperty("id").GetString()!);

    private SecurityAuditLog Security(string action) =>
        SecurityAuditLog.Create("cleanup.test", action, "test", null, null, null, host.OrganizationId, null, null, null, null, null);

    private ApiDesignAuditEntry Design(string action) =>
        ApiDesignAuditEntry.Create(host.OrganizationId, 1, "cleanup.test", Guid.NewGuid(), action, host.UserId);

    private SecretAuditLog Secret(string key) =>
        SecretAuditLog.Create(host.UserId, host.OrganizationId, null, SecretAuditAction.Revealed, key, VariableScope.Organization);

    /// <summary>
    /// Sets the date by reflection using the property's name. The name must exist on T, or the
    /// null-forgiving access throws. For example, days 40 gives now minus 40 days in UTC.
    /// </summary>
    private static T Aged<T>(T entity, int days, string property = "CreatedAt")
    {
        typeof(T).GetProperty(property)!.SetValue(entity, DateTime.UtcNow.AddDays(-days));
        return entity;
    }
}
