using System.Text.Json;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The tools of SharedLibraryTools, StyleGuideTools and HeaderPolicyTools through the one shared
/// server. Names are unique per test, since the organization's library and settings outlive it;
/// what a test changes at organization level it sets back.
/// </summary>
[Collection(McpServerFixture.Collection)]
public class SharedLibraryStyleGuideHeaderTests(McpServerFixture server)
{
    /// <summary>
    /// args may be omitted for tools that take none.
    /// </summary>
    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?>? args = null)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}");
        return json;
    }

    /// <summary>
    /// Asserts that the tool reports an error and returns its text, so callers can look for a code
    /// or a field name in it.
    /// </summary>
    private async Task<string> Refused(string tool, Dictionary<string, object?> args)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.True(isError, $"{tool}: {json}");
        return json.ToString();
    }

    /// <summary>Runs <paramref name="body"/> on a new spec and its first version, then deletes the spec.</summary>
    private async Task WithSpec(Func<string, string, Task> body)
    {
        // The GUID keeps spec names distinct on the shared server.
        var specId = Id(await Ok("create_spec", new() { ["name"] = "Library " + Guid.NewGuid().ToString("N"), ["version"] = "1.0.0" }), "specId");
        try
        {
            // The second argument is the id of the version create_spec made.
            await body(specId, Id((await Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0]));
        }
        finally
        {
            // Call, not Ok, so a failed delete cannot hide a failure in the body.
            await server.Call("delete_spec", new() { ["specId"] = specId });
        }
    }

    /// <summary>
    /// Reads a string property, "id" unless another name is given; it throws if the property is
    /// missing.
    /// </summary>
    private static string Id(JsonElement json, string name = "id") => json.GetProperty(name).GetString()!;
    /// <summary>
    /// Adds eight hex characters of a GUID, as in "Customer1a2b3c4d".
    /// </summary>
    private static string Unique(string name) => name + Guid.NewGuid().ToString("N")[..8];

    private static string[] Names(JsonElement items) =>
        items.EnumerateArray().Select(i => i.GetProperty("name").GetString()!).ToArray();

    // ── Shared library ───────────────────────────────────────────────────────────

    [Fact]
    public async Task Manage_shared_schema_creates_updates_keeping_what_is_not_given_refuses_a_taken_name_and_deletes()
    {
        var name = Unique("Customer");
        var created = await Ok("manage_shared_schema", new() { ["action"] = "create", ["name"] = name, ["jsonSchema"] = """{"type":"object"}""" });
        var id = Id(created);
        // The same name is refused with SHARED_SCHEMA_EXISTS even when the JSON schema differs.
        Assert.Contains("SHARED_SCHEMA_EXISTS", await Refused("manage_shared_schema", new() { ["action"] = "create", ["name"] = name, ["jsonSchema"] = "{}" }));
        // An update needs the rowVersion of the create; only the description is given here.
        await Ok("manage_shared_schema", new() { ["action"] = "update", ["schemaId"] = id, ["rowVersion"] = Id(created, "rowVersion"), ["description"] = "A buyer" });
        var schema = (await Ok("get_shared_schema", new() { ["schemaId"] = id })).GetProperty("schema");
        // The name is kept, and the update moves the version from 1 to 2.
        Assert.Equal((name, "A buyer", 2), (schema.GetProperty("name").GetString(), schema.GetProperty("description").GetString(), schema.GetProperty("version").GetInt32()));
        Assert.Contains(name, Names((await Ok("list_shared_schemas")).GetProperty("items")));

        await Ok("manage_shared_schema", new() { ["action"] = "delete", ["schemaId"] = id });
        Assert.DoesNotContain(name, Names((await Ok("list_shared_schemas")).GetProperty("items")));
    }

    [Fact]
    public async Task The_organization_library_holds_only_its_own_schemas_and_forks_one_into_the_project()
    {
        // A project schema is made so the organization list can be shown not to include it.
        var projectName = Unique("Address");
        var projectSchema = Id(await Ok("manage_shared_schema", new() { ["action"] = "create", ["name"] = projectName, ["jsonSchema"] = """{"type":"object"}""" }));
        var name = Unique("Money");
        var created = await Ok("manage_org_shared_schema", new() { ["action"] = "create", ["name"] = name, ["jsonSchema"] = """{"type":"number"}""" });
        var id = Id(created);
        try
        {
            await Ok("manage_org_shared_schema", new() { ["action"] = "update", ["schemaId"] = id, ["rowVersion"] = Id(created, "rowVersion"), ["description"] = "Amount" });
            // With scope org, only the organization's library is listed.
            var org = Names((await Ok("list_shared_schemas", new() { ["scope"] = "org" })).GetProperty("items"));
            Assert.Contains(name, org);
            Assert.DoesNotContain(projectName, org);
            Assert.Equal("Amount", (await Ok("get_shared_schema", new() { ["schemaId"] = id, ["scope"] = "org" })).GetProperty("schema").GetProperty("description").GetString());

            // The fork copies the JSON schema text unchanged into the project library.
            var fork = Id(await Ok("fork_org_component_to_project", new() { ["componentType"] = "schema", ["sourceId"] = id }));
            Assert.Equal("""{"type":"number"}""", (await Ok("get_shared_schema", new() { ["schemaId"] = fork })).GetProperty("schema").GetProperty("jsonSchema").GetString());
            // A second fork of the same source is refused, with the same code as a duplicate name.
            Assert.Contains("SHARED_SCHEMA_EXISTS", await Refused("fork_org_component_to_project", new() { ["componentType"] = "schema", ["sourceId"] = id }));
            await Ok("manage_shared_schema", new() { ["action"] = "delete", ["schemaId"] = fork });
        }
        finally
        {
            // Ok in the finally, so a failed cleanup here fails the test.
            await Ok("manage_org_shared_schema", new() { ["action"] = "delete", ["schemaId"] = id });
            await Ok("manage_shared_schema", new() { ["action"] = "delete", ["schemaId"] = projectSchema });
        }
        // Checked after the finally, so it also covers the org delete.
        Assert.DoesNotContain(name, Names((await Ok("list_shared_schemas", new() { ["scope"] = "org" })).GetProperty("items")));
    }

    [Fact]
    public async Task Shared_responses_are_made_in_both_libraries_read_and_forked()
    {
        var name = Unique("NotFound");
        // Created with a schema and no content type.
        var created = await Ok("manage_shared_response", new() { ["action"] = "create", ["name"] = name, ["schemaJson"] = """{"type":"object"}""" });
        var id = Id(created);
        await Ok("manage_shared_response", new() { ["action"] = "update", ["responseId"] = id, ["rowVersion"] = Id(created, "rowVersion"), ["description"] = "Missing" });
        var response = (await Ok("get_shared_response", new() { ["responseId"] = id, ["includeUsedBy"] = true })).GetProperty("response");
        // The content type defaults to application/json, and the update kept the name.
        Assert.Equal(("Missing", "application/json"), (response.GetProperty("description").GetString(), response.GetProperty("contentType").GetString()));
        Assert.Contains(name, Names((await Ok("list_shared_responses")).GetProperty("items")));

        var orgName = Unique("Gone");
        // An org response with only a content type, no schema.
        var org = await Ok("manage_org_shared_response", new() { ["action"] = "create", ["name"] = orgName, ["contentType"] = "application/problem+json" });
        var orgId = Id(org);
        await Ok("manage_org_shared_response", new() { ["action"] = "update", ["responseId"] = orgId, ["rowVersion"] = Id(org, "rowVersion"), ["description"] = "Removed" });
        var orgList = Names((await Ok("list_shared_responses", new() { ["scope"] = "org" })).GetProperty("items"));
        // The org list holds the org response and not the project one.
        Assert.Equal((true, false), (orgList.Contains(orgName), orgList.Contains(name)));
        Assert.Equal("Removed", (await Ok("get_shared_response", new() { ["responseId"] = orgId, ["scope"] = "org" })).GetProperty("response").GetProperty("description").GetString());
        var fork = Id(await Ok("fork_org_component_to_project", new() { ["componentType"] = "response", ["sourceId"] = orgId }));
        // The fork keeps the source's content type.
        Assert.Equal("application/problem+json", (await Ok("get_shared_response", new() { ["responseId"] = fork })).GetProperty("response").GetProperty("contentType").GetString());

        // The org source is deleted before the fork, which stays deletable on its own.
        await Ok("manage_org_shared_response", new() { ["action"] = "delete", ["responseId"] = orgId });
        await Ok("manage_shared_response", new() { ["action"] = "delete", ["responseId"] = fork });
        await Ok("manage_shared_response", new() { ["action"] = "delete", ["responseId"] = id });
        Assert.DoesNotContain(name, Names((await Ok("list_shared_responses")).GetProperty("items")));
    }

    [Fact]
    public async Task A_spec_links_a_shared_schema_sees_its_update_accepts_it_and_unlinks_and_promotes_its_own_response() => await WithSpec(async (specId, versionId) =>
    {
        var name = Unique("Order");
        var created = await Ok("manage_shared_schema", new() { ["action"] = "create", ["name"] = name, ["jsonSchema"] = """{"type":"object"}""" });
        var schemaId = Id(created);
        // Linking without componentType is refused, and the message names that field.
        Assert.Contains("componentType", await Refused("manage_shared_component_link", new() { ["specId"] = specId, ["action"] = "link", ["componentId"] = schemaId }));
        var usage = (await Ok("manage_shared_component_link", new() { ["specId"] = specId, ["action"] = "link", ["componentType"] = "schema", ["componentId"] = schemaId, ["versionId"] = versionId })).GetProperty("usage");
        var usageId = Id(usage);
        // The link shows up as one entry in usedBy.
        Assert.Equal(1, (await Ok("get_shared_schema", new() { ["schemaId"] = schemaId, ["includeUsedBy"] = true })).GetProperty("usedBy").GetArrayLength());

        // The create's rowVersion still fits, since this schema had no update before; the version
        // becomes 2.
        await Ok("manage_shared_schema", new() { ["action"] = "update", ["schemaId"] = schemaId, ["rowVersion"] = Id(created, "rowVersion"), ["jsonSchema"] = """{"type":"object","required":["id"]}""" });
        var listed = (await Ok("list_shared_component_usages", new() { ["specId"] = specId })).GetProperty("usages")[0];
        // The link stays on version 1 and flags that version 2 is available.
        Assert.Equal((1, 2, true), (listed.GetProperty("linkedVersion").GetInt32(), listed.GetProperty("currentVersion").GetInt32(), listed.GetProperty("hasUpdate").GetBoolean()));
        // accept_update moves the link to 2 and clears the flag.
        var accepted = (await Ok("manage_shared_component_link", new() { ["specId"] = specId, ["action"] = "accept_update", ["usageId"] = usageId })).GetProperty("usage");
        Assert.Equal((2, false), (accepted.GetProperty("linkedVersion").GetInt32(), accepted.GetProperty("hasUpdate").GetBoolean()));
        await Ok("manage_shared_component_link", new() { ["specId"] = specId, ["action"] = "unlink", ["usageId"] = usageId });
        // After the unlink the spec has no usages, so the schema can then be deleted.
        Assert.Equal(0, (await Ok("list_shared_component_usages", new() { ["specId"] = specId })).GetProperty("totalCount").GetInt32());
        await Ok("manage_shared_schema", new() { ["action"] = "delete", ["schemaId"] = schemaId });

        var local = Unique("Conflict");
        // A response component local to the spec, promoted next into the project library.
        var componentId = Id(await Ok("manage_response_component", new() { ["specId"] = specId, ["versionId"] = versionId, ["action"] = "create", ["name"] = local, ["contentType"] = "application/json", ["schemaJson"] = """{"type":"object"}""" }));
        var promoted = Id(await Ok("promote_to_shared_library", new() { ["specId"] = specId, ["componentType"] = "response", ["componentId"] = componentId }));
        Assert.Contains(local, Names((await Ok("list_shared_responses")).GetProperty("items")));
        // Only the promoted copy needs deleting; the local component goes with the spec.
        await Ok("manage_shared_response", new() { ["action"] = "delete", ["responseId"] = promoted });
    });

    // ── Style guide and governance ───────────────────────────────────────────────

    private const string KebabRule = "path-must-be-kebab-case";

    /// <summary>
    /// Single throws when the rule is missing or appears twice.
    /// </summary>
    private static JsonElement Rule(JsonElement rules, string ruleId) =>
        rules.EnumerateArray().Single(r => r.GetProperty("ruleId").GetString() == ruleId);

    [Fact]
    public async Task Manage_project_style_guide_rule_overrides_a_rule_in_the_project_and_resets_it()
    {
        // "fatal" is no severity, and the refusal names the field.
        Assert.Contains("severity", await Refused("manage_project_style_guide_rule", new() { ["ruleId"] = KebabRule, ["action"] = "set", ["severity"] = "fatal" }));
        await Ok("manage_project_style_guide_rule", new() { ["ruleId"] = KebabRule, ["action"] = "set", ["severity"] = "off", ["namingConvention"] = "camelCase" });
        var rule = Rule((await Ok("list_project_style_guide_rules")).GetProperty("rules"), KebabRule);
        // The effective values come from the project override, so the rule is not inherited.
        Assert.Equal(("off", "camelCase", false), (rule.GetProperty("effectiveSeverity").GetString(), rule.GetProperty("effectiveNamingConvention").GetString(), rule.GetProperty("isInherited").GetBoolean()));
        await Ok("manage_project_style_guide_rule", new() { ["ruleId"] = KebabRule, ["action"] = "reset" });
        rule = Rule((await Ok("list_project_style_guide_rules")).GetProperty("rules"), KebabRule);
        // After reset the defaults show, warning and kebab-case, as long as the organization has
        // no override of its own.
        Assert.Equal(("warning", "kebab-case"), (rule.GetProperty("effectiveSeverity").GetString(), rule.GetProperty("effectiveNamingConvention").GetString()));
    }

    [Fact]
    public async Task Manage_org_style_guide_rule_sets_bulk_sets_and_resets_and_the_config_is_switched()
    {
        await Ok("manage_org_style_guide_rule", new() { ["ruleId"] = KebabRule, ["action"] = "set", ["severity"] = "error" });
        // bulk_set replaces the error just set, so the org override reads "info".
        await Ok("manage_org_style_guide_rule", new() { ["action"] = "bulk_set", ["rulesJson"] = $$"""[{"ruleId":"{{KebabRule}}","severity":"info"}]""" });
        Assert.Equal("info", Rule((await Ok("list_project_style_guide_rules")).GetProperty("rules"), KebabRule).GetProperty("orgOverride").GetString());
        // One unknown rule id refuses the whole bulk set.
        await Refused("manage_org_style_guide_rule", new() { ["action"] = "bulk_set", ["rulesJson"] = """[{"ruleId":"no-such-rule","severity":"info"}]""" });
        await Ok("manage_org_style_guide_rule", new() { ["ruleId"] = KebabRule, ["action"] = "reset" });
        var settings = await Ok("get_org_style_guide_settings");
        var naming = settings.GetProperty("categories").EnumerateArray().Single(c => c.GetProperty("category").GetString() == "naming");
        // After the org reset the effective severity is back to warning.
        Assert.Equal("warning", Rule(naming.GetProperty("rules"), KebabRule).GetProperty("effectiveSeverity").GetString());

        var enforced = settings.GetProperty("config").GetProperty("enforceOnPublish").GetBoolean();
        var updated = (await Ok("update_org_style_guide_config", new() { ["enforceOnPublish"] = !enforced })).GetProperty("config");
        // Updating the config also leaves it enabled.
        Assert.Equal((true, !enforced), (updated.GetProperty("isEnabled").GetBoolean(), updated.GetProperty("enforceOnPublish").GetBoolean()));
        await Ok("update_org_style_guide_config", new() { ["enforceOnPublish"] = enforced });
    }

    [Fact]
    public async Task Enforce_on_publish_checks_only_the_endpoints_of_the_version_being_published() => await WithSpec(async (specId, v1) =>
    {
        // v2 is made before the endpoint is added to v1, so /Orders exists only in v1.
        var v2 = Id(await Ok("create_version", new() { ["specId"] = specId, ["versionNumber"] = "1.1.0" }));
        // /Orders has an upper-case letter, so it breaks the kebab-case rule.
        await Ok("create_endpoint", new() { ["specId"] = specId, ["versionId"] = v1, ["path"] = "/Orders", ["method"] = "get" });
        // As an error, the violation blocks publishing once enforcement is on.
        await Ok("manage_org_style_guide_rule", new() { ["ruleId"] = KebabRule, ["action"] = "set", ["severity"] = "error" });
        var enforced = (await Ok("get_org_style_guide_settings")).GetProperty("config").GetProperty("enforceOnPublish").GetBoolean();
        await Ok("update_org_style_guide_config", new() { ["enforceOnPublish"] = true });
        try
        {
            // v1 is refused for its one error; v2, without that endpoint, publishes.
            Assert.Contains("1 style guide error", await Refused("publish_version", new() { ["specId"] = specId, ["versionId"] = v1 }));
            await Ok("publish_version", new() { ["specId"] = specId, ["versionId"] = v2 });
        }
        finally
        {
            // Flag and rule are restored even when an assertion fails.
            await Ok("update_org_style_guide_config", new() { ["enforceOnPublish"] = enforced });
            await Ok("manage_org_style_guide_rule", new() { ["ruleId"] = KebabRule, ["action"] = "reset" });
        }
    });

    [Fact]
    public async Task Custom_style_guide_rules_are_created_updated_listed_and_deleted()
    {
        // The trailing space makes the name read as "Summary 1a2b3c4d".
        var name = Unique("Summary ");
        // A regex condition without a condition value is refused.
        Assert.Contains("Condition value", await Refused("manage_custom_style_guide_rule", new() { ["action"] = "create", ["name"] = name, ["category"] = "naming", ["target"] = "endpoint", ["conditionType"] = "regex", ["conditionField"] = "path" }));
        var created = await Ok("manage_custom_style_guide_rule", new() { ["action"] = "create", ["name"] = name, ["category"] = "completeness", ["target"] = "endpoint", ["conditionType"] = "exists", ["conditionField"] = "summary", ["severity"] = "error" });
        var id = Id(created);
        await Ok("manage_custom_style_guide_rule", new() { ["action"] = "update", ["ruleId"] = id, ["isEnabled"] = false });
        var rule = (await Ok("list_custom_style_guide_rules")).GetProperty("rules").EnumerateArray().Single(r => Id(r) == id);
        Assert.Equal((name, "error", false), (rule.GetProperty("name").GetString(), rule.GetProperty("severity").GetString(), rule.GetProperty("isEnabled").GetBoolean()));
        await Ok("delete_custom_style_guide_rule", new() { ["ruleId"] = id });
        Assert.DoesNotContain((await Ok("list_custom_style_guide_rules")).GetProperty("rules").EnumerateArray(), r => Id(r) == id);
    }

    [Fact]
    public async Task Update_governance_config_keeps_what_is_not_given_and_refuses_weights_not_summing_to_100()
    {
        var before = (await Ok("get_governance_config")).GetProperty("config");
        // Weights of 50 + 50 + 50 + 0 + 0 = 150 are refused because they do not make 100.
        await Refused("update_governance_config", new() { ["styleGuideWeight"] = 50, ["documentationWeight"] = 50, ["securityWeight"] = 50, ["consistencyWeight"] = 0, ["architectureHealthWeight"] = 0 });
        // Only staleDraftDays is given; minQualityScore must stay as it was.
        await Ok("update_governance_config", new() { ["staleDraftDays"] = 45 });
        var after = (await Ok("get_governance_config")).GetProperty("config");
        Assert.Equal((45, before.GetProperty("minQualityScore").GetInt32()), (after.GetProperty("staleDraftDays").GetInt32(), after.GetProperty("minQualityScore").GetInt32()));
        // Restored, since the governance config belongs to the organization.
        await Ok("update_governance_config", new() { ["staleDraftDays"] = before.GetProperty("staleDraftDays").GetInt32() });
    }

    [Fact]
    public async Task Get_governance_score_of_a_weak_spec_raises_an_alert_that_is_then_resolved() => await WithSpec(async (specId, versionId) =>
    {
        await Ok("create_endpoint", new() { ["specId"] = specId, ["versionId"] = versionId, ["path"] = "/Orders", ["method"] = "get" });
        var score = (await Ok("get_governance_score", new() { ["scope"] = "spec", ["specId"] = specId })).GetProperty("score");
        // A spec with just /Orders, which breaks kebab-case, scores no more than 69.
        Assert.InRange(score.GetProperty("overallScore").GetInt32(), 0, 69);
        // Called without arguments, the score covers every spec, this one included.
        Assert.Contains((await Ok("get_governance_score")).GetProperty("score").GetProperty("specs").EnumerateArray(), s => Id(s, "specPublicId") == specId);

        // First alert whose JSON mentions the spec id; this throws if no alert was raised for it.
        var alert = (await Ok("list_governance_alerts")).GetProperty("alerts").EnumerateArray().First(a => a.ToString().Contains(specId));
        await Ok("resolve_governance_alert", new() { ["alertId"] = Id(alert) });
        Assert.DoesNotContain((await Ok("list_governance_alerts")).GetProperty("alerts").EnumerateArray(), a => Id(a) == Id(alert));
    });

    // ── Header policies ──────────────────────────────────────────────────────────

    [Fact]
    public async Task Manage_header_policy_at_spec_level_creates_updates_toggles_reorders_and_deletes() => await WithSpec(async (specId, versionId) =>
    {
        // The header component's id comes back under "componentId".
        var header = Id(await Ok("manage_header_component", new() { ["specId"] = specId, ["versionId"] = versionId, ["level"] = "spec", ["action"] = "create", ["name"] = "X-Request-Id", ["schemaType"] = "string" }), "componentId");
        // Builds the args for the spec level from extra key/value pairs; a repeated key makes
        // ToDictionary throw.
        Dictionary<string, object?> Spec(params (string Key, object? Value)[] more) =>
            new[] { ("level", (object?)"spec"), ("specId", specId) }.Concat(more).ToDictionary(p => p.Item1, p => p.Item2);
        // A policy without scopes is refused, and the refusal names the field.
        Assert.Contains("scopes", await Refused("manage_header_policy", Spec(("action", "create"), ("name", "Trace"))));
        var trace = await Ok("manage_header_policy", Spec(("action", "create"), ("name", "Trace"), ("scopes", "2xx,404"), ("headerComponentIds", header)));
        var traceId = Id(trace);
        var other = Id(await Ok("manage_header_policy", Spec(("action", "create"), ("name", "Other"), ("scopes", "all"))));

        await Ok("manage_header_policy", Spec(("action", "update"), ("policyId", traceId), ("rowVersion", Id(trace, "rowVersion")), ("description", "Tracing")));
        await Ok("manage_header_policy", Spec(("action", "toggle"), ("policyId", other), ("isEnabled", false)));
        // The order given sets the priority: Other first, then Trace.
        await Ok("manage_header_policy", Spec(("action", "reorder"), ("policyIds", $"{other},{traceId}")));
        var policies = (await Ok("list_header_policies", Spec())).GetProperty("items").EnumerateArray().OrderBy(p => p.GetProperty("priority").GetInt32()).ToArray();
        Assert.Equal(["Other", "Trace"], policies.Select(p => p.GetProperty("name").GetString()));
        // Other, now first, is still disabled by the toggle.
        Assert.False(policies[0].GetProperty("isEnabled").GetBoolean());
        var endpoint = Id(await Ok("create_endpoint", new() { ["specId"] = specId, ["versionId"] = versionId, ["path"] = "/orders", ["method"] = "get" }));
        // A single 200 response falls in Trace's 2xx scope, so the impact is one endpoint.
        await Ok("add_response", new() { ["specId"] = specId, ["endpointId"] = endpoint, ["statusCode"] = 200 });
        var got = await Ok("get_header_policy", Spec(("policyId", traceId), ("includeImpact", true)));
        var policy = got.GetProperty("policy");
        Assert.Equal(("Tracing", 2, "X-Request-Id"), (policy.GetProperty("description").GetString(), policy.GetProperty("scopes").GetArrayLength(), policy.GetProperty("headers")[0].GetProperty("headerComponentName").GetString()));
        Assert.Equal(1, got.GetProperty("impact").GetProperty("totalAffectedEndpoints").GetInt32());

        await Ok("delete_header_policy", Spec(("policyId", other)));
        await Ok("delete_header_policy", Spec(("policyId", traceId)));
        Assert.Equal(0, (await Ok("list_header_policies", Spec())).GetProperty("totalCount").GetInt32());
    });

    [Fact]
    public async Task Manage_header_policy_at_project_level_creates_updates_toggles_and_deletes()
    {
        var name = Unique("Tenant");
        // Created on 5xx, then updated to "4xx,5xx", which makes two scopes.
        var created = await Ok("manage_header_policy", new() { ["level"] = "project", ["action"] = "create", ["name"] = name, ["scopes"] = "5xx" });
        var id = Id(created);
        await Ok("manage_header_policy", new() { ["level"] = "project", ["action"] = "update", ["policyId"] = id, ["rowVersion"] = Id(created, "rowVersion"), ["scopes"] = "4xx,5xx" });
        await Ok("manage_header_policy", new() { ["level"] = "project", ["action"] = "toggle", ["policyId"] = id, ["isEnabled"] = false });
        // Reordering a single id is accepted.
        await Ok("manage_header_policy", new() { ["level"] = "project", ["action"] = "reorder", ["policyIds"] = id });
        var policy = (await Ok("get_header_policy", new() { ["level"] = "project", ["policyId"] = id })).GetProperty("policy");
        Assert.Equal((name, 2, false), (policy.GetProperty("name").GetString(), policy.GetProperty("scopes").GetArrayLength(), policy.GetProperty("isEnabled").GetBoolean()));
        Assert.Contains(name, Names((await Ok("list_header_policies", new() { ["level"] = "project" })).GetProperty("items")));
        await Ok("delete_header_policy", new() { ["level"] = "project", ["policyId"] = id });
        Assert.DoesNotContain(name, Names((await Ok("list_header_policies", new() { ["level"] = "project" })).GetProperty("items")));
    }

    [Fact]
    public async Task Manage_org_header_policy_creates_updates_toggles_reorders_and_deletes()
    {
        var name = Unique("Org");
        // "7xx" is no status class; the refusal names it.
        Assert.Contains("7xx", await Refused("manage_org_header_policy", new() { ["action"] = "create", ["name"] = name, ["scopes"] = "7xx" }));
        var created = await Ok("manage_org_header_policy", new() { ["action"] = "create", ["name"] = name, ["scopes"] = "all" });
        var id = Id(created);
        await Ok("manage_org_header_policy", new() { ["action"] = "update", ["policyId"] = id, ["rowVersion"] = Id(created, "rowVersion"), ["description"] = "Everywhere" });
        await Ok("manage_org_header_policy", new() { ["action"] = "toggle", ["policyId"] = id, ["isEnabled"] = false });
        await Ok("manage_org_header_policy", new() { ["action"] = "reorder", ["policyIds"] = id });
        var policy = (await Ok("get_org_header_policy", new() { ["policyId"] = id })).GetProperty("policy");
        Assert.Equal(("Everywhere", false), (policy.GetProperty("description").GetString(), policy.GetProperty("isEnabled").GetBoolean()));
        Assert.Contains(name, Names((await Ok("list_org_header_policies")).GetProperty("items")));
        await Ok("manage_org_header_policy", new() { ["action"] = "delete", ["policyId"] = id });
        Assert.DoesNotContain(name, Names((await Ok("list_org_header_policies")).GetProperty("items")));
    }

    [Fact]
    public async Task A_policy_header_reaches_a_response_until_it_is_excluded_there_or_in_the_project() => await WithSpec(async (specId, versionId) =>
    {
        var specHeader = Id(await Ok("manage_header_component", new() { ["specId"] = specId, ["versionId"] = versionId, ["level"] = "spec", ["action"] = "create", ["name"] = "X-Request-Id", ["schemaType"] = "string" }), "componentId");
        await Ok("manage_header_policy", new() { ["level"] = "spec", ["specId"] = specId, ["action"] = "create", ["name"] = "Trace", ["scopes"] = "2xx", ["headerComponentIds"] = specHeader });
        var orgHeader = Id(await Ok("manage_org_header_component", new() { ["action"] = "create", ["name"] = Unique("X-Tenant-"), ["schemaType"] = "string" }), "componentId");
        var orgPolicy = Id(await Ok("manage_org_header_policy", new() { ["action"] = "create", ["name"] = Unique("Tenant"), ["scopes"] = "all", ["headerComponentIds"] = orgHeader }));
        try
        {
            var endpointId = Id(await Ok("create_endpoint", new() { ["specId"] = specId, ["versionId"] = versionId, ["path"] = "/orders", ["method"] = "get" }));
            // add_response returns the new response's id under "response".
            var responseId = Id((await Ok("add_response", new() { ["specId"] = specId, ["endpointId"] = endpointId, ["statusCode"] = 200, ["description"] = "ok" })).GetProperty("response"));
            // new(at) copies these two keys and adds the rest, so at itself is never changed.
            var at = new Dictionary<string, object?> { ["specId"] = specId, ["responseId"] = responseId };
            // The headers that reach the response; an excluded one is still listed, with its origin.
            async Task<string[]> Resolved() => (await Ok("get_resolved_headers", at)).GetProperty("headers").EnumerateArray()
                .Where(h => h.GetProperty("origin").GetString() != "excluded").Select(h => Id(h, "headerComponentPublicId")).Order().ToArray();
            // Sorted, since Resolved returns its ids in order.
            string[] both = [.. new[] { specHeader, orgHeader }.Order()];
            Assert.Equal(both, await Resolved());

            Assert.Contains("HEADER_COMPONENT_NOT_FOUND", await Refused("manage_header_exclusion", new(at) { ["level"] = "response", ["action"] = "exclude", ["headerComponentId"] = orgHeader }));
            // Excluding the spec header at the response leaves only the org header.
            var exclusion = Id(await Ok("manage_header_exclusion", new(at) { ["level"] = "response", ["action"] = "exclude", ["headerComponentId"] = specHeader, ["reason"] = "Cached" }));
            Assert.Equal("Cached", (await Ok("list_header_exclusions", new(at) { ["level"] = "response" })).GetProperty("items")[0].GetProperty("reason").GetString());
            Assert.Equal([orgHeader], await Resolved());
            await Ok("manage_header_exclusion", new(at) { ["level"] = "response", ["action"] = "remove", ["exclusionId"] = exclusion });

            // A project-level exclusion of the org header leaves only the spec header.
            var projectExclusion = Id(await Ok("manage_header_exclusion", new() { ["level"] = "project", ["action"] = "exclude", ["headerComponentId"] = orgHeader, ["reason"] = "Not here" }));
            Assert.Contains((await Ok("list_header_exclusions", new() { ["level"] = "project" })).GetProperty("items").EnumerateArray(), e => Id(e) == projectExclusion);
            Assert.Equal([specHeader], await Resolved());
            await Ok("manage_header_exclusion", new() { ["level"] = "project", ["action"] = "remove", ["exclusionId"] = projectExclusion });
            // With both exclusions removed, both headers reach the response again.
            Assert.Equal(both, await Resolved());
        }
        finally
        {
            // The org policy names the org header, so it is deleted first; Call keeps cleanup
            // errors from hiding a failure, and the spec-level items go with the spec.
            await server.Call("manage_org_header_policy", new() { ["action"] = "delete", ["policyId"] = orgPolicy });
            await server.Call("manage_org_header_component", new() { ["action"] = "delete", ["componentId"] = orgHeader });
        }
    });
}
