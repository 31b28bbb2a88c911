using System.Text.Json;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Security.Application.Commands.CreateScanProfile;
using Qualetro.Modules.Security.Application.Commands.DeleteScanProfile;
using Qualetro.Modules.Security.Application.Commands.EnqueueScanRun;
using Qualetro.Modules.Security.Application.Queries.GetScanRunById;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Modules.ServiceCatalog.Application.Commands.ArchiveSpecDependency;
using Qualetro.Modules.ServiceCatalog.Application.Commands.ConfirmSpecDependency;
using Qualetro.Modules.ServiceCatalog.Application.Commands.CreateExternalService;
using Qualetro.Modules.ServiceCatalog.Application.Commands.CreateSpecDependency;
using Qualetro.Modules.ServiceCatalog.Application.Commands.DeleteExternalService;
using Qualetro.Modules.ServiceCatalog.Application.Commands.DeleteSpecDependency;
using Qualetro.Modules.ServiceCatalog.Application.Commands.RecalculateScorecard;
using Qualetro.Modules.ServiceCatalog.Application.Commands.RecalculateSpecScorecard;
using Qualetro.Modules.ServiceCatalog.Application.Commands.RejectSpecDependency;
using Qualetro.Modules.ServiceCatalog.Application.Commands.TriggerDependencyDiscovery;
using Qualetro.Modules.ServiceCatalog.Application.Commands.TriggerHealthAnalysis;
using Qualetro.Modules.ServiceCatalog.Application.Commands.UpdateExternalService;
using Qualetro.Modules.ServiceCatalog.Application.Commands.UpdateSpecDependency;
using Qualetro.Modules.ServiceCatalog.Application.Queries.AnalyzeEndpointImpact;
using Qualetro.Modules.ServiceCatalog.Application.Queries.AnalyzeSchemaImpact;
using Qualetro.Modules.ServiceCatalog.Application.Queries.AnalyzeSpecImpact;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetDependencyDiscoveryRuns;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetExternalServices;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetHealthAnalysis;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetKnownExternalServiceCatalog;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetOrgDependencyGraph;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetProjectHealthScore;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetServiceCatalog;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetServiceDetail;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetSpecDependencies;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetSpecDependents;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetSpecServiceDetail;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Shared.Exceptions;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The service catalog (part 025) as the program joins it: publish_version, which needs
/// IServiceCatalogModule, through the MCP client.
/// </summary>
[Collection(McpServerFixture.Collection)]
public class ServiceCatalogToolsTests(McpServerFixture server)
{
    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?> args)
    {
        var (json, isError) = await server.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}");
        return json;
    }

    [Fact]
    public async Task Publish_version_publishes_a_spec_with_endpoints()
    {
        var specId = (await Ok("create_spec", new() { ["name"] = "Catalog " + Guid.NewGuid().ToString("N"), ["version"] = "1.0.0" }))
            .GetProperty("specId").GetString()!;
        try
        {
            var versionId = (await Ok("get_spec", new() { ["specId"] = specId })).GetProperty("versions")[0].GetProperty("id").GetString()!;
            await Ok("create_endpoint", new() { ["specId"] = specId, ["versionId"] = versionId, ["path"] = "/users", ["method"] = "get" });
            Assert.Equal("published", (await Ok("publish_version", new() { ["specId"] = specId, ["versionId"] = versionId })).GetProperty("status").GetString());
            var version = await Ok("get_version", new() { ["specId"] = specId, ["versionId"] = versionId });
            Assert.Equal("published", version.GetProperty("status").GetString());
            Assert.NotEqual(JsonValueKind.Null, version.GetProperty("publishedAt").ValueKind);
        }
        finally
        {
            await server.Call("delete_spec", new() { ["specId"] = specId });
        }
    }
}

/// <summary>
/// The service catalog's 27 requests through the program's mediator, grouped, on two specs of the
/// host's project (A with an endpoint, B); pre_publish_impact through its MCP client.
/// </summary>
[Collection(ProgramHost.Collection)]
public class ServiceCatalogRequestTests(ProgramHost host)
{
    private long Org => host.OrganizationId;
    private Guid Project => Guid.Parse(host.ProjectId);

    private async Task<JsonElement> Ok(string tool, Dictionary<string, object?> args)
    {
        var (json, isError) = await host.Call(tool, args);
        Assert.False(isError, $"{tool}: {json}\n{host.Log}");
        return json;
    }

    private record Specs(Guid A, Guid VersionA, Guid EndpointA, Guid B);

    /// <summary>
    /// Runs <paramref name="body"/> on the Pro plan (the service catalog's lowest) with spec A (with
    /// GET /users) and spec B, then deletes both and goes back to the Free plan.
    /// </summary>
    private async Task WithSpecs(Func<Specs, Task> body)
    {
        var ids = new List<string>();
        host.PutOnPaidPlan(PlanTier.Pro);
        try
        {
            foreach (var name in new[] { "A", "B" })
                ids.Add((await Ok("create_spec", new() { ["name"] = name + " " + Guid.NewGuid().ToString("N")[..8], ["version"] = "1.0.0" })).GetProperty("specId").GetString()!);
            var versionA = (await Ok("get_spec", new() { ["specId"] = ids[0] })).GetProperty("versions")[0].GetProperty("id").GetString()!;
            var endpoint = (await Ok("create_endpoint", new() { ["specId"] = ids[0], ["versionId"] = versionA, ["path"] = "/users", ["method"] = "get" }))
                .GetProperty("id").GetString()!;
            await body(new Specs(Guid.Parse(ids[0]), Guid.Parse(versionA), Guid.Parse(endpoint), Guid.Parse(ids[1])));
        }
        finally
        {
            foreach (var id in ids)
                await host.Call("delete_spec", new() { ["specId"] = id });
            host.PutOnPaidPlan(PlanTier.Free);
        }
    }

    private Task<SpecDependencyDto> Depend(Guid source, Guid target, DependencyCriticality criticality = DependencyCriticality.High) =>
        host.Send(new CreateSpecDependencyCommand(Org, source, target, null, "reads users", criticality, DependencyType.Http, [], host.UserId));

    [Fact]
    public async Task Pre_publish_impact_names_the_spec_that_depends_on_a_version_with_a_breaking_change() => await WithSpecs(async s =>
    {
        await Ok("publish_version", new() { ["specId"] = s.A.ToString(), ["versionId"] = s.VersionA.ToString() });
        var v2 = (await Ok("create_version", new() { ["specId"] = s.A.ToString(), ["versionNumber"] = "2.0.0", ["createEmpty"] = true })).GetProperty("id").GetString();
        await Depend(s.B, s.A);
        var impact = await Ok("pre_publish_impact", new() { ["specId"] = s.A.ToString(), ["versionId"] = v2 });
        Assert.True(impact.GetProperty("hasDependents").GetBoolean());
        Assert.Equal("high", impact.GetProperty("overallSeverity").GetString());
        var dependent = Assert.Single(impact.GetProperty("dependents").EnumerateArray());
        Assert.Equal(host.ProjectId, dependent.GetProperty("dependentProjectPublicId").GetString());
        Assert.Contains("/users", dependent.GetProperty("reasons")[0].GetString());
    });

    [Fact]
    public async Task External_services_the_known_catalog_and_the_service_catalog_and_detail() => await WithSpecs(async s =>
    {
        var known = await host.Send(new GetKnownExternalServiceCatalogQuery());
        var stripe = await host.Send(new CreateExternalServiceCommand(Org, "stripe", "Payments", null, null, null, null, host.UserId));
        Assert.Equal(known.Single(k => k.Key == "stripe").BaseUrl, stripe.BaseUrl);
        var renamed = await host.Send(new UpdateExternalServiceCommand(Org, stripe.Id, "Stripe", "https://api.stripe.test", null, null, null, host.UserId));
        Assert.Equal(("Stripe", "https://api.stripe.test"), (renamed.Name, renamed.BaseUrl));
        Assert.Contains(await host.Send(new GetExternalServicesQuery(Org, Guid.Parse(host.OrganizationPublicId))), e => e.Id == stripe.Id);
        await Assert.ThrowsAsync<ValidationException>(() => host.Send(new CreateExternalServiceCommand(Org, "custom", " ", null, null, null, null, host.UserId)));
        await host.Send(new DeleteExternalServiceCommand(Org, stripe.Id, host.UserId));
        Assert.Empty(await host.Send(new GetExternalServicesQuery(Org, Guid.Parse(host.OrganizationPublicId))));

        await Depend(s.B, s.A);
        var catalog = await host.Send(new GetServiceCatalogQuery(Org, null, null, null, null, "dependencies", "desc", 1, 10));
        Assert.Equal(s.A, catalog.Items[0].SpecPublicId);
        Assert.Equal((1, 0, 1), (catalog.Items[0].DependenciesInCount, catalog.Items[0].DependenciesOutCount, catalog.Items[0].EndpointCount));
        var detail = await host.Send(new GetSpecServiceDetailQuery(Org, s.B));
        Assert.Equal((0, 1), (detail.DependenciesInCount, detail.DependenciesOutCount));
        Assert.Equal(s.A, (await host.Send(new GetServiceDetailQuery(Org, Project))).SpecPublicId);
    });

    [Fact]
    public async Task A_service_counts_the_endpoints_of_its_latest_version_not_those_copied_into_each_version() => await WithSpecs(async s =>
    {
        await Ok("create_version", new() { ["specId"] = s.A.ToString(), ["versionNumber"] = "1.1.0" });
        Assert.Equal(1, (await host.Send(new GetSpecServiceDetailQuery(Org, s.A))).EndpointCount);
    });

    [Fact]
    public async Task Dependencies_their_status_flow_and_the_graph() => await WithSpecs(async s =>
    {
        var dependency = await Depend(s.B, s.A);
        Assert.Equal((DependencyStatus.Active, DependencyTargetType.InternalSpec, s.A), (dependency.Status, dependency.TargetType, dependency.TargetSpecPublicId!.Value));
        var updated = await host.Send(new UpdateSpecDependencyCommand(Org, s.B, dependency.Id, "lists users", DependencyCriticality.Critical,
            DependencyType.Http, [new SpecDependencyEndpointInput(s.EndpointA, "get", "/users")], host.UserId));
        Assert.Equal((DependencyCriticality.Critical, "GET"), (updated.Criticality, updated.Endpoints.Single().Method));
        Assert.Equal(dependency.Id, Assert.Single(await host.Send(new GetSpecDependentsQuery(Org, s.A))).Id);
        var edge = Assert.Single((await host.Send(new GetOrgDependencyGraphQuery(Org, null, null, true, null, s.B))).Edges);
        Assert.Equal((s.B, s.A), (edge.SourcePublicId, edge.TargetPublicId));

        // Active → Archived → (reject refused) → Active; an unknown dependency is not found.
        Assert.Equal(DependencyStatus.Archived, (await host.Send(new ArchiveSpecDependencyCommand(Org, s.B, dependency.Id, host.UserId))).Status);
        Assert.Empty(await host.Send(new GetSpecDependentsQuery(Org, s.A)));
        await Assert.ThrowsAsync<ConflictException>(() => host.Send(new RejectSpecDependencyCommand(Org, s.B, dependency.Id, host.UserId)));
        await Assert.ThrowsAsync<ConflictException>(() => host.Send(new ConfirmSpecDependencyCommand(Org, s.B, dependency.Id, host.UserId)));
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new ArchiveSpecDependencyCommand(Org, s.B, Guid.NewGuid(), host.UserId)));
        Assert.Single(await host.Send(new GetSpecDependenciesQuery(Org, s.B, DependencyStatus.Archived)));
        await host.Send(new DeleteSpecDependencyCommand(Org, s.B, dependency.Id, host.UserId));
        Assert.Empty(await host.Send(new GetSpecDependenciesQuery(Org, s.B)));
    });

    [Fact]
    public async Task The_service_catalog_is_refused_on_the_free_plan()
    {
        host.PutOnPaidPlan(PlanTier.Free);
        await Assert.ThrowsAsync<PaymentRequiredException>(() => host.Send(new GetServiceCatalogQuery(Org, null, null, null, null, "name", "asc", 1, 10)));
    }

    /// <summary>
    /// A schema $ref of A naming spec C of another project (the Pro plan allows a second project)
    /// is suggested; rejected, a new run skips it; confirmed, it is Active.
    /// </summary>
    [Fact]
    public async Task Discovery_suggests_a_schema_ref_dependency_that_is_rejected_then_confirmed() => await WithSpecs(async s =>
    {
        var other = (await Ok("create_project", new() { ["name"] = "Catalog Other" })).GetProperty("id").GetString()!;
        try
        {
            await host.SetContext(other);
            var c = (await Ok("create_spec", new() { ["name"] = "C", ["version"] = "1.0.0" })).GetProperty("specId").GetString()!;
            await host.SetContext(null);
            await Ok("set_request_body", new() { ["specId"] = s.A.ToString(), ["endpointId"] = s.EndpointA.ToString(), ["contentType"] = "application/json",
                ["schemaJson"] = $$"""{"$ref":"https://specs.example/{{c}}/components/schemas/User"}""" });

            var run = await host.Send(new TriggerDependencyDiscoveryCommand(Org, Project, DiscoveryRunType.SchemaRefs, host.UserId));
            Assert.Equal((1, 1), (run.SuggestionsFound, run.Added));
            var suggestion = Assert.Single(await host.Send(new GetSpecDependenciesQuery(Org, s.A, DependencyStatus.Suggested)));
            Assert.Equal((Guid.Parse(c), DependencyDiscoveredFrom.SchemaRef), (suggestion.TargetSpecPublicId!.Value, suggestion.DiscoveredFrom));

            await host.Send(new RejectSpecDependencyCommand(Org, s.A, suggestion.Id, host.UserId));
            Assert.Equal(1, (await host.Send(new TriggerDependencyDiscoveryCommand(Org, Project, DiscoveryRunType.All, host.UserId))).SkippedRejected);
            Assert.Equal(2, (await host.Send(new GetDependencyDiscoveryRunsQuery(Org, Project))).Count(r => r.ProjectPublicId == Project));
            Assert.Equal(DependencyStatus.Active, (await host.Send(new ConfirmSpecDependencyCommand(Org, s.A, suggestion.Id, host.UserId))).Status);
            await Assert.ThrowsAsync<ForbiddenException>(() => host.Send(new TriggerDependencyDiscoveryCommand(Org, Guid.NewGuid(), DiscoveryRunType.All, host.UserId)));
        }
        finally
        {
            await host.SetContext(null);
            await host.Call("delete_project", new() { ["projectId"] = other });
        }
    });

    [Fact]
    public async Task Impact_analysis_of_endpoint_spec_and_schema_changes_reaches_the_dependents() => await WithSpecs(async s =>
    {
        await Depend(s.B, s.A, DependencyCriticality.Critical);
        var change = new EndpointChangeInput(EndpointChangeType.PropertyRemoved, "response.200.name", "string", null);
        var byEndpoint = await host.Send(new AnalyzeEndpointImpactQuery(Org, Project, s.EndpointA, [change]));
        Assert.Equal((ImpactSeverity.Critical, 1, s.B), (byEndpoint.OverallSeverity, byEndpoint.CriticalCount, byEndpoint.Dependents.Single().DependentSpecPublicId!.Value));
        var bySpec = await host.Send(new AnalyzeSpecImpactQuery(Org, Project, s.A, [new SpecEndpointChangeInput(s.EndpointA, [change])]));
        Assert.Single(bySpec.Dependents);
        var bySchema = await host.Send(new AnalyzeSchemaImpactQuery(Org, Project, s.A, [new SchemaChangeInput("User", EndpointChangeType.PropertyTypeChanged, "id", "int", "string")]));
        Assert.Contains("User.id", bySchema.Dependents.Single().Reasons.Single().Description);
        Assert.Equal(ImpactSeverity.None, (await host.Send(new AnalyzeSchemaImpactQuery(Org, Project, s.B, []))).OverallSeverity);
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new AnalyzeEndpointImpactQuery(Org, Project, Guid.NewGuid(), [change])));
    });

    [Fact]
    public async Task Health_analysis_finds_a_cycle_and_scorecards_grade_the_specs() => await WithSpecs(async s =>
    {
        await Depend(s.B, s.A);
        await Depend(s.A, s.B);
        // Health analysis is Enterprise's alone: Pro is refused.
        await Assert.ThrowsAsync<PaymentRequiredException>(() => host.Send(new TriggerHealthAnalysisCommand(Org, host.UserId)));
        host.PutOnPaidPlan(PlanTier.Enterprise);
        var analysis = await host.Send(new TriggerHealthAnalysisCommand(Org, host.UserId));
        Assert.Equal(1, analysis.CircularDepCount);
        Assert.Equal(analysis.ArchitectureHealthScore, (await host.Send(new GetHealthAnalysisQuery(Org))).ArchitectureHealthScore);
        var project = await host.Send(new GetProjectHealthScoreQuery(Org, Project));
        Assert.Contains(project.Findings, f => f.FindingType == "CircularDependency");
        Assert.True(project.ArchitectureHealthScore <= 80);

        await host.Send(new RecalculateScorecardCommand(Org, Project));
        var a = await host.Send(new GetSpecServiceDetailQuery(Org, s.A));
        Assert.Equal((MaturityLevel.Bronze, 1), (a.MaturityLevel!.Value, a.EndpointCount));
        await host.Send(new RecalculateSpecScorecardCommand(Org, s.B));
        var b = await host.Send(new GetSpecServiceDetailQuery(Org, s.B));
        Assert.Equal(175, a.DependencyHealth + b.DependencyHealth); // the cycle's one finding costs its spec 25
        await Assert.ThrowsAsync<ForbiddenException>(() => host.Send(new RecalculateSpecScorecardCommand(Org, Guid.NewGuid())));
    });

    [Fact]
    public async Task The_scorecard_takes_its_security_posture_from_the_projects_last_scan() => await WithSpecs(async s =>
    {
        var environment = Guid.Parse((await Ok("create_environment", new() { ["name"] = "Catalog scan", ["type"] = "custom", ["baseUrl"] = TargetApi.Url }))
            .GetProperty("id").GetString()!);
        var profile = await host.Send(new CreateScanProfileCommand(Org, Project, "Catalog", null, environment, s.A, new Dictionary<string, bool>(),
            new Dictionary<string, IReadOnlyList<string>>(), [], 2, 0, 60, false, 1024, FuzzingIntensity.Off, host.UserId));
        try
        {
            var run = await host.Send(new EnqueueScanRunCommand(Org, Project, profile.Id, host.UserId));
            for (var i = 0; i < 300 && run.Status is ScanStatus.Queued or ScanStatus.Running; i++)
            {
                await Task.Delay(100);
                run = await host.Send(new GetScanRunByIdQuery(Org, Project, run.Id));
            }
            Assert.Equal(ScanStatus.Completed, run.Status);
            await host.Send(new RecalculateSpecScorecardCommand(Org, s.A));
            Assert.Equal(run.SecurityScore, (await host.Send(new GetSpecServiceDetailQuery(Org, s.A))).SecurityPosture);
        }
        finally
        {
            await host.Send(new DeleteScanProfileCommand(Org, Project, profile.Id, host.UserId));
            await host.Call("delete_environment", new() { ["environmentId"] = environment.ToString() });
        }
    });
}
