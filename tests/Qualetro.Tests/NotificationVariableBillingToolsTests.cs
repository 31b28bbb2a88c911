using System.Text.Json;
using Xunit;

namespace Qualetro.Tests;

/// <summary>The tools of NotificationTools, VariableTools and BillingTools, through the one shared server.</summary>
[Collection(McpServerFixture.Collection)]
public class NotificationVariableBillingToolsTests(McpServerFixture server)
{
    /// <summary>
    /// Calls the tool on the shared server and fails the test when the call reports an error. The
    /// failure message holds the tool name and the returned JSON.
    /// </summary>
    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}");
        return json;
    }

    /// <summary>
    /// The reverse of Ok: the call must be an error, and its "error" text is returned. A body
    /// without an "error" property throws instead of returning.
    /// </summary>
    private async Task<string> Error(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.True(isError, $"{tool}: {json}");
        return json.GetProperty("error").GetString()!;
    }

    /// <summary>
    /// Takes the first environment listed. Indexing an empty "environments" array throws, so this
    /// assumes at least one environment exists.
    /// </summary>
    private async Task<string> EnvironmentId()
    {
        var envs = await Ok("list_environments");
        return envs.GetProperty("environments")[0].GetProperty("id").GetString()!;
    }

    // ---- Notifications ----

    [Fact]
    public async Task List_notifications_caps_take_at_100()
    {
        // Other test classes on the shared server may have raised notifications: only the page is asserted.
        var list = await Ok("list_notifications", new() { ["unreadOnly"] = false, ["take"] = 500 });
        // The test asks for 500 but expects 100, so the server clamps the page size to 100.
        Assert.Equal(100, list.GetProperty("take").GetInt32());
        Assert.True(list.GetProperty("totalCount").GetInt32() >= 0);
    }

    [Fact]
    public async Task Mark_notification_read_of_an_unknown_notification_is_refused()
    {
        // A well-formed but unknown GUID is refused as "not found". A value that is not a GUID is
        // refused with the parameter name in the message.
        Assert.Contains("not found", await Error("mark_notification_read", new() { ["notificationId"] = Guid.NewGuid().ToString() }), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("notificationId", await Error("mark_notification_read", new() { ["notificationId"] = "nope" }));
    }

    [Fact]
    public async Task Mark_all_notifications_read_succeeds()
    {
        var result = await Ok("mark_all_notifications_read");
        Assert.Equal("allRead", result.GetProperty("status").GetString());
        // The unread count is read right after marking all read, with default arguments.
        Assert.Equal(0, (await Ok("list_notifications")).GetProperty("unreadCount").GetInt32());
    }

    [Fact]
    public async Task Notification_preferences_override_the_org_default_and_reset_to_it()
    {
        static JsonElement Category(JsonElement prefs, string name) =>
            prefs.GetProperty("categories").EnumerateArray().Single(c => c.GetProperty("category").GetString() == name);

        // The organization default is set first, so the user's inherited view has a known
        // emailEnabled of false.
        var org = await Ok("update_org_notification_defaults", new() { ["categoriesJson"] = """[{"category":"monitoring","inAppEnabled":true,"emailEnabled":false}]""" });
        Assert.False(Category(org, "monitoring").GetProperty("emailEnabled").GetBoolean());
        Assert.False(Category(await Ok("get_notification_preferences", new() { ["scope"] = "ORG" }), "monitoring").GetProperty("emailEnabled").GetBoolean());

        // The user's view follows the organization default until the user overrides it.
        var user = await Ok("get_notification_preferences");
        Assert.False(Category(user, "monitoring").GetProperty("emailEnabled").GetBoolean());
        Assert.False(Category(user, "monitoring").GetProperty("isUserOverride").GetBoolean());

        var updated = await Ok("update_notification_preferences", new() { ["categoriesJson"] = """[{"category":"monitoring","inAppEnabled":false,"emailEnabled":true}]""" });
        // The user's own values flip both flags and mark the category as a user override.
        Assert.True(Category(updated, "monitoring").GetProperty("isUserOverride").GetBoolean());
        Assert.True(Category(await Ok("get_notification_preferences"), "monitoring").GetProperty("emailEnabled").GetBoolean());

        // One call updates "team" and resets "monitoring". The reset category falls back to the
        // organization default, with email off and no override.
        var reset = await Ok("update_notification_preferences", new()
        {
            ["categoriesJson"] = """[{"category":"team","inAppEnabled":true,"emailEnabled":true}]""",
            ["resetCategories"] = "monitoring",
        });
        Assert.False(Category(reset, "monitoring").GetProperty("isUserOverride").GetBoolean());
        Assert.False(Category(reset, "monitoring").GetProperty("emailEnabled").GetBoolean());

        // A bad category rejects the whole call.
        Assert.Contains("Invalid category 'nope'", await Error("update_notification_preferences", new() { ["categoriesJson"] = """[{"category":"nope","inAppEnabled":true,"emailEnabled":true}]""" }));
    }

    // ---- Webhooks (the Free plan allows none) ----

    [Fact]
    public async Task List_webhooks_of_the_organization_is_empty()
    {
        var list = await Ok("list_webhooks");
        // The Free plan allows no webhooks, and creation is refused, so the organization never has
        // any.
        Assert.Equal(0, list.GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Create_webhook_is_refused_by_the_free_plan_limit()
    {
        var error = await Error("create_webhook", new() { ["name"] = "CI", ["url"] = "https://example.com/hook", ["events"] = "spec.published" });
        // The refusal names the "webhooks" category, the same name get_usage_limits reports.
        Assert.Contains("webhooks", error);
        // A refused create leaves nothing behind.
        Assert.Equal(0, (await Ok("list_webhooks")).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Webhook_tools_on_an_unknown_webhook_report_not_found()
    {
        var id = Guid.NewGuid().ToString();
        // Every webhook tool is called with a random GUID that matches no webhook. The loop stops
        // at the first tool that does not answer "not found".
        foreach (var (tool, args) in new (string, Dictionary<string, object?>)[]
        {
            ("test_webhook", new() { ["webhookId"] = id }),
            ("update_webhook", new() { ["webhookId"] = id, ["name"] = "x", ["url"] = "https://example.com/x", ["events"] = "spec.published" }),
            ("toggle_webhook", new() { ["webhookId"] = id, ["enable"] = false }),
            ("delete_webhook", new() { ["webhookId"] = id }),
            ("list_webhook_deliveries", new() { ["webhookId"] = id }),
            ("regenerate_webhook_secret", new() { ["webhookId"] = id }),
        })
            Assert.Contains("not found", await Error(tool, args), StringComparison.OrdinalIgnoreCase);
    }

    // ---- Variables ----

    [Fact]
    public async Task Org_variable_is_created_updated_listed_masked_and_deleted()
    {
        var created = await Ok("manage_org_variable", new() { ["action"] = "create", ["key"] = "ORG_TOKEN", ["value"] = "s3cret", ["isSecret"] = true });
        var id = created.GetProperty("id").GetString();
        Assert.True(created.GetProperty("isSecret").GetBoolean());

        var updated = await Ok("manage_org_variable", new() { ["action"] = "update", ["variableId"] = id, ["value"] = "n3w" });
        Assert.True(updated.GetProperty("isSecret").GetBoolean()); // kept when omitted

        var listed = (await Ok("list_org_variables")).GetProperty("variables").EnumerateArray().Single(v => v.GetProperty("id").GetString() == id);
        // The whole listed entry, not just its value field, must not contain the secret's value.
        Assert.DoesNotContain("n3w", listed.ToString());

        Assert.Equal("deleted", (await Ok("manage_org_variable", new() { ["action"] = "delete", ["variableId"] = id })).GetProperty("status").GetString());
        // After deletion the id appears nowhere in the listing.
        Assert.DoesNotContain(id!, (await Ok("list_org_variables")).ToString());
        // An update without variableId is refused.
        Assert.Contains("variableId is required", await Error("manage_org_variable", new() { ["action"] = "update", ["value"] = "x" }));
    }

    [Fact]
    public async Task Personal_variable_overrides_the_org_variable_when_resolved()
    {
        var env = await EnvironmentId();
        await Ok("manage_org_variable", new() { ["action"] = "create", ["key"] = "BASE_URL", ["value"] = "https://org.example" });
        var created = await Ok("manage_personal_variable", new() { ["action"] = "create", ["environmentId"] = env, ["key"] = "BASE_URL", ["value"] = "https://me.example" });
        var id = created.GetProperty("id").GetString();

        // For the same key in the same environment, the personal value wins over the organization
        // value.
        var resolved = (await Ok("resolve_variables", new() { ["environmentId"] = env })).GetProperty("variables").EnumerateArray().Single(v => v.GetProperty("key").GetString() == "BASE_URL");
        Assert.Equal("https://me.example", resolved.GetProperty("value").GetString());

        await Ok("manage_personal_variable", new() { ["action"] = "update", ["environmentId"] = env, ["variableId"] = id, ["value"] = "https://me2.example" });
        // Single() requires this environment to hold exactly one personal variable. A second one
        // makes the test throw.
        var listed = (await Ok("list_personal_variables", new() { ["environmentId"] = env })).GetProperty("variables").EnumerateArray().Single();
        Assert.Equal("https://me2.example", listed.GetProperty("value").GetString());

        // Delete takes only the variable id, with no environment.
        await Ok("manage_personal_variable", new() { ["action"] = "delete", ["variableId"] = id });
        resolved = (await Ok("resolve_variables", new() { ["environmentId"] = env })).GetProperty("variables").EnumerateArray().Single(v => v.GetProperty("key").GetString() == "BASE_URL");
        // Once the personal variable is gone, the organization value shows through again.
        Assert.Equal("https://org.example", resolved.GetProperty("value").GetString());
    }

    [Fact]
    public async Task Import_previews_then_writes_and_export_masks_secrets()
    {
        var env = await EnvironmentId();
        const string content = "IMPORT_HOST=api.example\nIMPORT_API_KEY=abc123\n";
        // Preview parses the content without an environment. Two KEY=VALUE lines give a count of
        // 2.
        var preview = await Ok("import_variables", new() { ["content"] = content, ["preview"] = true });
        Assert.Equal(2, preview.GetProperty("count").GetInt32());

        // secretKeys marks IMPORT_API_KEY as secret. Both keys are new, so created is 2.
        var imported = await Ok("import_variables", new() { ["content"] = content, ["environmentId"] = env, ["secretKeys"] = "IMPORT_API_KEY" });
        Assert.Equal(2, imported.GetProperty("created").GetInt32());
        // Importing the same keys again skips them rather than overwriting, so skipped is 2.
        var again = await Ok("import_variables", new() { ["content"] = content, ["environmentId"] = env });
        Assert.Equal(2, again.GetProperty("skipped").GetInt32());

        // The secret's key is exported but its value is not.
        var exported = (await Ok("export_variables", new() { ["environmentId"] = env })).GetProperty("content").GetString()!;
        Assert.Contains("IMPORT_HOST=api.example", exported);
        Assert.Contains("IMPORT_API_KEY", exported);
        Assert.DoesNotContain("abc123", exported);
    }

    [Fact]
    public async Task Secret_audit_log_records_the_creation_of_a_secret()
    {
        await Ok("manage_org_variable", new() { ["action"] = "create", ["key"] = "AUDITED_SECRET", ["value"] = "v", ["isSecret"] = true });
        var log = await Ok("get_secret_audit_log", new() { ["action"] = "created" });
        Assert.Contains(log.GetProperty("items").EnumerateArray(), e => e.GetProperty("variableKey").GetString() == "AUDITED_SECRET");
        // "from" must parse as a date. Anything else is refused with "Invalid from".
        Assert.Contains("Invalid from", await Error("get_secret_audit_log", new() { ["from"] = "yesterday-ish" }));
    }

    // ---- Billing (the stand-in answers unpaid: the Free plan) ----

    [Fact]
    public async Task Get_subscription_reports_the_free_plan()
    {
        var sub = await Ok("get_subscription");
        // With no paid subscription, "subscription" is JSON null rather than absent.
        Assert.Equal(JsonValueKind.Null, sub.GetProperty("subscription").ValueKind);
        Assert.Contains("free plan", sub.GetProperty("note").GetString());
    }

    [Fact]
    public async Task Get_usage_limits_reports_the_free_plan_limits()
    {
        var usage = await Ok("get_usage_limits");
        Assert.Equal("free", usage.GetProperty("planTier").GetString());
        // On the Free plan the webhooks maximum is 0, so the category is at its limit even with no
        // webhooks.
        var webhooks = usage.GetProperty("categories").EnumerateArray().Single(c => c.GetProperty("category").GetString() == "webhooks");
        Assert.Equal(0, webhooks.GetProperty("max").GetInt32());
        Assert.True(webhooks.GetProperty("atLimit").GetBoolean());
    }

    [Fact]
    public async Task Get_credit_balance_reports_the_free_plan()
    {
        var balance = await Ok("get_credit_balance", new() { ["includeHistory"] = true });
        Assert.Equal("free", balance.GetProperty("tier").GetString());
        // History was requested, and the Free plan has no transactions.
        Assert.Equal(0, balance.GetProperty("history").GetProperty("totalTransactions").GetInt32());
    }

    [Fact]
    public async Task Get_trial_reports_no_trial()
    {
        var trial = await Ok("get_trial");
        Assert.Equal(JsonValueKind.Null, trial.GetProperty("trial").ValueKind);
    }
}
