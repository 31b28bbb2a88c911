/*
 * Builds a report of the artifacts that lag behind one API spec's latest published version, within
 * one project of the caller's organization. Handle first resolves the project by public id,
 * skipping soft-deleted rows, then checks that the project belongs to the request's organization.
 * It then resolves the spec inside that project. Next it asks the mock server, testing,
 * documentation and monitoring modules for their drifted or unmonitored items. Each non-empty
 * result is mapped into a surface of uniformly shaped rows, and the grand total is summed from
 * those surfaces.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Dashboard.Application.Queries.GetSpecStaleArtifacts;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.Documentation.Contracts;
using Qualetro.Modules.MockServer.Contracts;
using Qualetro.Modules.Monitoring.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

public class GetSpecStaleArtifactsQueryHandler : IQueryHandler<GetSpecStaleArtifactsQuery, SpecStaleArtifactsDto>
{
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IApiDesignLookup _apiDesignLookup;
    private readonly IApiDesignSpecMetadata _apiDesignMetadata;
    private readonly ITestingModule _testingModule;
    private readonly IMockServerModule _mockServerModule;
    private readonly IDocumentationModule _documentationModule;
    private readonly IMonitoringModule _monitoringModule;

    public GetSpecStaleArtifactsQueryHandler(
        ProjectsDbContext projectsDbContext,
        IApiDesignLookup apiDesignLookup,
        IApiDesignSpecMetadata apiDesignMetadata,
        ITestingModule testingModule,
        IMockServerModule mockServerModule,
        IDocumentationModule documentationModule,
        IMonitoringModule monitoringModule)
    {
        _projectsDbContext = projectsDbContext;
        _apiDesignLookup = apiDesignLookup;
        _apiDesignMetadata = apiDesignMetadata;
        _testingModule = testingModule;
        _mockServerModule = mockServerModule;
        _documentationModule = documentationModule;
        _monitoringModule = monitoringModule;
    }

    public async Task<SpecStaleArtifactsDto> Handle(
        GetSpecStaleArtifactsQuery request,
        CancellationToken cancellationToken)
    {
        // Only the internal Id and OrganizationId are projected, and AsNoTracking keeps the change
        // tracker out of this read-only lookup.
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken);

        if (project == null)
            throw new NotFoundException($"Project with ID {request.ProjectPublicId} not found");
        // The existence check runs before the organization check, so a live project in another
        // organization raises Forbidden, while a missing or deleted one raises NotFound.
        if (project.OrganizationId != request.OrganizationId)
            throw new ForbiddenException("Access denied to this project");

        // The lookup is scoped by the internal project id, so a spec that exists only in another
        // project is reported as not found here.
        var specId = await _apiDesignLookup.GetSpecIdInProjectAsync(
            request.SpecPublicId, project.Id, cancellationToken);
        if (specId == null)
            throw new NotFoundException($"Spec with ID {request.SpecPublicId} not found in project");

        // The metadata call takes a batch of spec ids, so a one-element array is passed.
        // GetValueOrDefault plus ?. leave latestVersionNumber null when the spec has no entry in
        // the result.
        var latestVersions = await _apiDesignMetadata.GetLatestPublishedVersionsAsync(
            new[] { specId.Value }, cancellationToken);
        var latestVersionNumber = latestVersions.GetValueOrDefault(specId.Value)?.VersionNumber;

        // The four module queries are awaited one after another. Monitoring also receives the
        // internal project id, while the other three are scoped only by organization and spec.
        var driftedRules = await _mockServerModule.GetDriftedMockRulesForSpecAsync(
            request.OrganizationId, specId.Value, cancellationToken);
        var driftedTestCases = await _testingModule.GetDriftedTestCasesForSpecAsync(
            request.OrganizationId, specId.Value, cancellationToken);
        var driftedSnapshots = await _documentationModule.GetStaleSnapshotsForSpecAsync(
            request.OrganizationId, specId.Value, cancellationToken);
        var unmonitored = await _monitoringModule.GetUnmonitoredPublishedEndpointsForSpecAsync(
            request.OrganizationId, project.Id, specId.Value, cancellationToken);

        // A surface is added only when its module returned at least one item, so a spec with
        // nothing stale yields an empty list. Surfaces appear in the fixed order mock, testing,
        // docs, monitoring.
        var surfaces = new List<SpecStaleSurfaceDto>();

        if (driftedRules.Count > 0)
        {
            // Mock rule rows are the only rows carrying concrete change entries. Each row passes
            // its pinned and latest version numbers and the count of its Changes list alongside
            // the mapped changes.
            surfaces.Add(new SpecStaleSurfaceDto(
                "mock",
                driftedRules.Count,
                false,
                driftedRules.Select(r => new StaleArtifactRowDto(
                    r.RulePublicId,
                    r.Name,
                    "MockRule",
                    r.PinnedVersionNumber,
                    r.LatestPublishedVersionNumber,
                    r.Changes.Count,
                    null,
                    r.Changes.Select(c => new DriftChangeDto(c.Path, c.ChangeType, c.OldValue, c.NewValue)).ToList(),
                    null,
                    null,
                    null,
                    null,
                    null
                )).ToList()));
        }

        if (driftedTestCases.Count > 0)
        {
            // Test case rows have no pinned version and report zero changes with an empty change
            // list. Unlike the other rows, they carry the owning test suite's public id.
            surfaces.Add(new SpecStaleSurfaceDto(
                "testing",
                driftedTestCases.Count,
                false,
                driftedTestCases.Select(r => new StaleArtifactRowDto(
                    r.TestCasePublicId,
                    r.TestCaseName,
                    "TestCase",
                    null,
                    r.LatestPublishedVersionNumber,
                    0,
                    null,
                    Array.Empty<DriftChangeDto>(),
                    r.TestSuitePublicId,
                    null,
                    null,
                    null,
                    null
                )).ToList()));
        }

        if (driftedSnapshots.Count > 0)
        {
            // The detail text is composed from the doc version number and status; for example,
            // version 3 with status Draft gives "Docs v3 · Draft". The rows also carry the
            // documentation, doc version and mutability values for the snapshot.
            surfaces.Add(new SpecStaleSurfaceDto(
                "docs",
                driftedSnapshots.Count,
                false,
                driftedSnapshots.Select(r => new StaleArtifactRowDto(
                    r.SnapshotPublicId,
                    r.SpecName,
                    "DocSnapshot",
                    r.PinnedVersionNumber,
                    r.LatestPublishedVersionNumber,
                    0,
                    $"Docs v{r.DocVersionNumber} · {r.DocVersionStatus}",
                    Array.Empty<DriftChangeDto>(),
                    null,
                    r.DocumentationPublicId,
                    r.DocVersionPublicId,
                    null,
                    r.DocVersionMutable
                )).ToList()));
        }

        if (unmonitored.Count > 0)
        {
            // The row name is the upper-cased method plus the path, so "get" and "/users" become
            // "GET /users". The latest version comes from the spec-level lookup and may be null.
            surfaces.Add(new SpecStaleSurfaceDto(
                "monitoring",
                unmonitored.Count,
                false,
                unmonitored.Select(r => new StaleArtifactRowDto(
                    r.EndpointPublicId,
                    $"{r.Method.ToUpperInvariant()} {r.Path}",
                    "UnmonitoredEndpoint",
                    null,
                    latestVersionNumber,
                    0,
                    "No monitor",
                    Array.Empty<DriftChangeDto>(),
                    null, null, null, null, null
                )).ToList()));
        }

        // Each surface's DriftedCount was set to its item count, so two drifted rules and three
        // test cases give a total of 5. With no surfaces, the total is 0.
        var total = surfaces.Sum(s => s.DriftedCount);
        return new SpecStaleArtifactsDto(
            request.SpecPublicId,
            latestVersionNumber,
            total,
            surfaces);
    }
}
