using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Identity.Application.Commands.RemoveMember;
using Qualetro.Modules.Testing.Application.Queries.CheckBatchSchemaDrift;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// Test cases linked to spec endpoints: the contract, sync from the spec, schema drift and the
/// suite's contract summary, and a linked case run against the test's target.
/// </summary>
[Collection(ProgramHost.Collection)]
public class TestingContractsTests(ProgramHost host)
{
    private const string Orders = """
        openapi: 3.0.3
        info: { title: Orders, version: 1.0.0 }
        paths:
          /orders:
            post:
              requestBody:
                required: true
                content: { application/json: { schema: { type: object, properties: { item: { type: string } } }, example: { item: pen } } }
              responses:
                '201':
                  description: created
                  content: { application/json: { schema: { type: object, required: [id], properties: { id: { type: integer } } } } }
        """;

    /// <summary>The Orders spec imported into the host project, its first version published.</summary>
    private async Task<string> PublishedSpec(string title)
    {
        var specId = (await host.Ok("import_spec", new() { ["content"] = Orders.Replace("Orders", title + " " + Guid.NewGuid().ToString("N")) })).Id("specificationId");
        await Publish(specId);
        return specId;
    }

    private async Task Publish(string specId) => await host.Ok("publish_version", new()
    {
        ["specId"] = specId, ["versionId"] = (await host.Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0].Id(),
    });

    [Fact]
    public async Task A_case_linked_to_an_endpoint_reads_its_contract_syncs_from_it_runs_against_it_and_is_unlinked()
    {
        var specId = await PublishedSpec("Orders");
        var endpoint = Assert.Single((await host.Ok("list_linkable_endpoints", new() { ["specId"] = specId })).GetProperty("endpoints").EnumerateArray());
        Assert.Equal("/orders", endpoint.GetProperty("path").GetString());
        var suiteId = await host.NewSuite();
        var caseId = await host.NewCase(suiteId, "get", "/placeholder");
        await host.Ok("link_endpoint", new() { ["testCaseId"] = caseId, ["endpointId"] = endpoint.Id("endpointId") });

        var contract = await host.Ok("get_linked_endpoint_contract", new() { ["testCaseId"] = caseId });
        Assert.True(contract.GetProperty("hasRequestBody").GetBoolean());
        Assert.Contains(contract.GetProperty("responseSchemas").EnumerateArray(), r => r.GetProperty("statusCode").ToString() == "201");

        var preview = await host.Ok("sync_test_from_spec", new() { ["testCaseId"] = caseId, ["preview"] = true });
        Assert.True(preview.GetProperty("hasChanges").GetBoolean(), preview.ToString());
        await host.Ok("sync_test_from_spec", new() { ["testCaseId"] = caseId });
        var config = await host.Ok("get_request_config", new() { ["testCaseId"] = caseId });
        Assert.Equal("POST", config.GetProperty("method").GetString(), ignoreCase: true);
        Assert.EndsWith("/orders", config.GetProperty("url").GetString());

        host.Target.Handle = context => { context.Response.StatusCode = 201; return context.Response.WriteAsJsonAsync(new { id = 9 }); };
        var run = await host.Ok("run_test_case", new() { ["testCaseId"] = caseId, ["environmentId"] = await host.TargetEnvironment() });
        Assert.Equal(201, run.GetProperty("statusCode").GetInt32());
        Assert.True(run.GetProperty("passed").GetBoolean(), run.ToString());
        Assert.Contains(host.Received("/orders"), r => r.Method == "POST");

        var summary = await host.Ok("get_contract_summary", new() { ["testSuiteId"] = suiteId });
        Assert.Equal(1, summary.GetProperty("totalLinked").GetInt32());
        var drift = await host.Ok("check_schema_drift", new() { ["testCaseId"] = caseId });
        Assert.False(drift.GetProperty("hasDrift").GetBoolean(), drift.ToString());
        var batch = await host.Ok("check_schema_drift", new() { ["specId"] = specId });
        Assert.Equal(1, batch.GetProperty("totalChecked").GetInt32());

        await host.Ok("unlink_endpoint", new() { ["testCaseId"] = caseId });
        Assert.Equal("not_linked", (await host.Ok("get_linked_endpoint_contract", new() { ["testCaseId"] = caseId })).GetProperty("status").GetString());
        await host.Ok("delete_spec", new() { ["specId"] = specId });
    }

    [Fact]
    public async Task Drift_is_reported_against_the_latest_published_version_and_counted_in_the_summary()
    {
        var specId = await PublishedSpec("Drift");
        var suiteId = await host.NewSuite();
        var caseId = await host.NewCase(suiteId, "post", "/orders");
        await host.Ok("link_endpoint", new() { ["testCaseId"] = caseId, ["endpointId"] = (await host.Ok("list_linkable_endpoints", new() { ["specId"] = specId })).GetProperty("endpoints")[0].Id("endpointId") });
        var next = (await host.Ok("create_version", new() { ["specId"] = specId, ["versionNumber"] = "1.1.0" })).Id();
        var endpointId = (await host.Ok("list_endpoints", new() { ["specId"] = specId, ["versionId"] = next })).GetProperty("endpoints")[0].Id();
        await host.Ok("add_response", new() { ["specId"] = specId, ["endpointId"] = endpointId, ["statusCode"] = 422, ["schemaJson"] = """{"type":"object","properties":{"error":{"type":"string"}}}""" });
        await host.Ok("publish_version", new() { ["specId"] = specId, ["versionId"] = next });

        var drift = await host.Ok("check_schema_drift", new() { ["testCaseId"] = caseId });
        Assert.True(drift.GetProperty("hasDrift").GetBoolean(), drift.ToString());
        Assert.Equal("1.1.0", drift.GetProperty("currentVersionNumber").GetString());
        Assert.NotEmpty(drift.GetProperty("changes").EnumerateArray());
        var summary = await host.Ok("get_contract_summary", new() { ["testSuiteId"] = suiteId });
        Assert.Equal(1, summary.GetProperty("withDrift").GetInt32());
        Assert.Equal(100, summary.GetProperty("coveragePercent").GetDouble());
        await host.Ok("delete_spec", new() { ["specId"] = specId });
    }

    [Fact]
    public async Task A_member_without_a_role_on_the_specs_project_is_refused_the_batch_drift()
    {
        var specId = await PublishedSpec("Members");
        host.PutOnPaidPlan(PlanTier.Enterprise);
        var (member, principal) = await Identity.JoinAsync(host);
        var owner = host.Principal;
        try
        {
            host.Principal = principal;
            await Identity.Refused("PROJECT_ACCESS_DENIED", () => host.Send(new CheckBatchSchemaDriftQuery(host.OrganizationId, Guid.Parse(specId))));
        }
        finally { host.Principal = owner; }
        await host.Send(new RemoveMemberCommand(Guid.Parse(host.OrganizationPublicId), member.Id, host.UserId));
        host.PutOnPaidPlan(PlanTier.Free);
        await host.Ok("delete_spec", new() { ["specId"] = specId });
    }

    [Fact]
    public async Task Mistakes_in_contract_arguments_are_refused()
    {
        var caseId = await host.NewCase(await host.NewSuite(), "get", "/x");
        Assert.Contains("not both", await host.Error("check_schema_drift", new() { ["testCaseId"] = caseId, ["specId"] = Guid.NewGuid().ToString() }));
        await host.Error("sync_test_from_spec", new() { ["testCaseId"] = caseId });
    }
}
