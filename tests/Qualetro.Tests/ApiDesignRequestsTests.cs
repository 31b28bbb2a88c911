using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Mcp.Cli.Hosting;
using Qualetro.Modules.ApiDesign.Application.Commands.CleanupApiDesignAuditEntries;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateSchema;
using Qualetro.Modules.ApiDesign.Application.Commands.MigrateSchemaLinks;
using Qualetro.Modules.ApiDesign.Application.Commands.RecordMergeResolution;
using Qualetro.Modules.ApiDesign.Application.Queries.ExportApiDesignAuditLog;
using Qualetro.Modules.ApiDesign.Application.Queries.GetProjectSchemaUsageCounts;
using Qualetro.Modules.ApiDesign.Application.Queries.GetProjectSchemasOverview;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSchemaById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSchemaUsage;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSchemaUsageCounts;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// ApiDesign's schema and audit requests that no tool sends, through the mediator of the program
/// hosted in the test, signed in as the seeded owner. (Its header-policy requests are sent by
/// HeaderPolicyTools and tested there.)
/// </summary>
[Collection(ProgramHost.Collection)]
public class ApiDesignRequestsTests(ProgramHost host)
{
    private const string OrderSchema = """{"type":"object","properties":{"id":{"type":"string"},"total":{"type":"number"}}}""";

    private Guid Project => Guid.Parse(host.ProjectId);

    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?> args)
    {
        var (json, isError) = await host.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}\n{host.Log}");
        return json;
    }

    private async Task WithSpec(Func<Guid, Guid, Task> body)
    {
        var specId = (await Ok("create_spec", new() { ["name"] = "Requests " + Guid.NewGuid().ToString("N"), ["version"] = "1.0.0" })).GetProperty("specId").GetString()!;
        try
        {
            var versionId = (await Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0].GetProperty("id").GetString()!;
            await body(Guid.Parse(specId), Guid.Parse(versionId));
        }
        finally
        {
            await host.Call("delete_spec", new() { ["specId"] = specId });
        }
    }

    [Fact]
    public async Task A_schema_is_read_its_usages_counted_in_spec_and_project_and_inline_copies_migrated_to_links() => await WithSpec(async (spec, version) =>
    {
        var schema = await host.Send(new CreateSchemaCommand(host.OrganizationId, Project, spec, version, "Order", OrderSchema, "An order", host.UserId));
        var read = await host.Send(new GetSchemaByIdQuery(Project, spec, schema.Id, host.UserId));
        Assert.Equal(("Order", "An order", OrderSchema), (read.Name, read.Description, read.JsonSchema));

        var endpointId = (await Ok("create_endpoint", new() { ["specId"] = spec, ["versionId"] = version, ["path"] = "/orders", ["method"] = "get" })).GetProperty("id").GetString();
        await Ok("add_response", new() { ["specId"] = spec, ["endpointId"] = endpointId, ["statusCode"] = 200, ["schemaId"] = schema.Id });
        await Ok("add_response", new() { ["specId"] = spec, ["endpointId"] = endpointId, ["statusCode"] = 201, ["schemaJson"] = OrderSchema });

        var usage = await host.Send(new GetSchemaUsageQuery(Project, spec, schema.Id, host.UserId));
        Assert.Equal(1, usage.TotalCount);
        Assert.Equal(1, (await host.Send(new GetSchemaUsageCountsQuery(host.OrganizationId, Project, spec, version, host.UserId))).UsageCounts[schema.Id]);
        Assert.Equal(1, (await host.Send(new GetProjectSchemaUsageCountsQuery(host.OrganizationId, Project, host.UserId))).UsageCounts[schema.Id]);
        var overview = await host.Send(new GetProjectSchemasOverviewQuery(host.OrganizationId, Project, host.UserId));
        var row = Assert.Single(overview.Items, i => i.Id == schema.Id);
        Assert.Equal((spec, 2), (row.SpecId, row.PropertyCount));

        // Only data from before versions (no version id) is migrated: the spec's rows are made so.
        using (var scope = host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApiDesignDbContext>();
            await db.Endpoints.IgnoreQueryFilters().Where(e => e.PublicId == Guid.Parse(endpointId!)).ExecuteUpdateAsync(u => u.SetProperty(e => e.SpecVersionId, (long?)null));
            await db.Schemas.IgnoreQueryFilters().Where(e => e.PublicId == schema.Id).ExecuteUpdateAsync(u => u.SetProperty(e => e.SpecVersionId, (long?)null));
        }
        var dryRun = await host.Send(new MigrateSchemaLinksCommand(host.OrganizationId, Project, spec, 0.9, true, host.UserId));
        Assert.Equal(("/orders", true), (Assert.Single(dryRun.LinkedResponses).EndpointPath, dryRun.IsDryRun));
        var migrated = await host.Send(new MigrateSchemaLinksCommand(host.OrganizationId, Project, spec, 0.9, false, host.UserId));
        Assert.Equal("Order", Assert.Single(migrated.LinkedResponses).SchemaName);
        Assert.Empty((await host.Send(new MigrateSchemaLinksCommand(host.OrganizationId, Project, spec, 0.9, true, host.UserId))).LinkedResponses);
    });

    [Fact]
    public async Task An_inline_reference_is_counted_for_the_same_named_schema_of_its_own_version() => await WithSpec(async (spec, version) =>
    {
        var first = await host.Send(new CreateSchemaCommand(host.OrganizationId, Project, spec, version, "Order", OrderSchema, null, host.UserId));
        var next = Guid.Parse((await Ok("create_version", new() { ["specId"] = spec, ["versionNumber"] = "1.1.0", ["createEmpty"] = true })).GetProperty("id").GetString()!);
        var second = await host.Send(new CreateSchemaCommand(host.OrganizationId, Project, spec, next, "Order", OrderSchema, null, host.UserId));
        var endpointId = (await Ok("create_endpoint", new() { ["specId"] = spec, ["versionId"] = next, ["path"] = "/orders", ["method"] = "get" })).GetProperty("id").GetString();
        await Ok("add_response", new() { ["specId"] = spec, ["endpointId"] = endpointId, ["statusCode"] = 200, ["schemaJson"] = """{"$ref":"#/components/schemas/Order"}""" });

        var counts = (await host.Send(new GetSchemaUsageCountsQuery(host.OrganizationId, Project, spec, null, host.UserId))).UsageCounts;
        Assert.Equal(1, counts[second.Id]);
        Assert.False(counts.ContainsKey(first.Id));
    });

    [Fact]
    public async Task An_endpoint_contract_carries_the_component_schemas_its_request_body_refers_to()
    {
        var specId = (await Ok("import_spec", new() { ["content"] = $$"""
            openapi: 3.0.3
            info: { title: Orders {{Guid.NewGuid():N}}, version: 1.0.0 }
            paths:
              /orders:
                post:
                  requestBody: { content: { application/json: { schema: { type: array, items: { $ref: '#/components/schemas/Order' } } } } }
                  responses: { '204': { description: done } }
            components:
              schemas:
                Order: { type: object, properties: { id: { type: string } } }
            """ })).GetProperty("specificationId").GetString()!;
        try
        {
            DirectModeCaller.SignIn(host.Services, host.Principal);
            using var scope = host.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ApiDesignDbContext>();
            var id = await db.Endpoints.IgnoreQueryFilters().Where(e => db.ApiSpecifications.Any(s => s.Id == e.ApiSpecificationId && s.PublicId == Guid.Parse(specId))).Select(e => e.Id).SingleAsync();
            var contract = await scope.ServiceProvider.GetRequiredService<IApiDesignContracts>().GetEndpointContractAsync(id);
            Assert.Contains("Order", contract.ComponentSchemasJson);
        }
        finally
        {
            await host.Call("delete_spec", new() { ["specId"] = specId });
        }
    }

    [Fact]
    public async Task A_merge_resolution_is_recorded_exported_with_the_audit_log_and_kept_by_the_cleanup() => await WithSpec(async (spec, _) =>
    {
        var entity = Guid.NewGuid();
        await host.Send(new RecordMergeResolutionCommand(host.OrganizationId, Project, spec, "endpoint", entity, ConflictResolutionAction.KeepMine,
            ["summary"], new Dictionary<string, string> { ["summary"] = "mine" }, [], host.UserId));

        var csv = await host.Send(new ExportApiDesignAuditLogQuery(host.OrganizationId));
        Assert.Equal("text/csv", csv.ContentType);
        Assert.Contains($"endpoint,{entity},merge_kept_mine", Encoding.UTF8.GetString(csv.Content));
        var json = JsonDocument.Parse((await host.Send(new ExportApiDesignAuditLogQuery(host.OrganizationId, "json", DateTime.UtcNow.AddHours(-1)))).Content).RootElement;
        Assert.Contains("KeepMine", json.EnumerateArray().Single(e => e.GetProperty("EntityPublicId").GetGuid() == entity).GetProperty("Details").GetString());

        Assert.NotNull((await host.Send(new CleanupApiDesignAuditEntriesCommand(365))).OldestRetainedDate);
        await Assert.ThrowsAsync<ArgumentException>(() => host.Send(new CleanupApiDesignAuditEntriesCommand(0)));
        Assert.Contains(entity.ToString(), Encoding.UTF8.GetString((await host.Send(new ExportApiDesignAuditLogQuery(host.OrganizationId))).Content));
    });
}
