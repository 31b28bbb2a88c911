/*
 * Builds a project dashboard summary from a project's public ID and the caller's organization.
 * Handle first resolves the public ID to the internal project ID. It rejects projects that are
 * missing, deleted or owned by another organization. It then starts four helper lookups at once
 * and awaits them together, unpacking their tuple results. A final coverage lookup runs afterward
 * because it needs the active mock count, and everything is assembled into one
 * ProjectDashboardDto.
 */
using System.Text.Json;
using MediatR;
using Qualetro.Modules.Dashboard.Application.Queries.GetProjectDashboard;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Services;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Modules.Security.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.Monitoring.Domain.Entities;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

public partial class GetProjectDashboardQueryHandler : IQueryHandler<GetProjectDashboardQuery, ProjectDashboardDto>
{
    public async Task<ProjectDashboardDto> Handle(GetProjectDashboardQuery request, CancellationToken cancellationToken)
    {
        // Only Id and OrganizationId are projected, without change tracking, because the row
        // serves just the existence and ownership checks.
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .Where(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken);

        // Soft-deleted projects are filtered out by the query, so they also end up here as not
        // found.
        if (project == null)
            throw new NotFoundException($"Project with ID {request.ProjectPublicId} not found");

        if (project.OrganizationId != request.OrganizationId)
            throw new ForbiddenException("Access denied to this project");

        var projectId = project.Id;

        // Run DB queries in parallel.
        var apiDesignTask = GetApiDesignGroupAsync(projectId, cancellationToken);
        var envTask = GetEnvironmentStatusesAsync(projectId, cancellationToken);
        var testingTask = GetTestingGroupAsync(projectId, cancellationToken);
        var mockTask = GetMockStatsAsync(projectId, request.OrganizationId, cancellationToken);

        // If any task faults, WhenAll rethrows its exception here; otherwise reading .Result below
        // does not block, since every task has completed.
        await Task.WhenAll(apiDesignTask, envTask, testingTask, mockTask);

        var (totalApis, totalVersions) = apiDesignTask.Result.apiStats;
        var (activeApis, publishedVersions) = apiDesignTask.Result.versionStats;
        var versions = apiDesignTask.Result.versions;
        var environments = envTask.Result;
        var (successRate, trendDto) = testingTask.Result.stats;
        var recentRuns = testingTask.Result.runs;
        var (activeMocks, hasPublicMock) = mockTask.Result;

        // Coverage depends on mockTask result (activeMocks)
        var (overall, api, operation) = await GetEndpointValidationCoverage(
            projectId, activeMocks, cancellationToken);

        // Arguments are positional, so their order must match the DTO constructor's parameter
        // order.
        return new ProjectDashboardDto(
            totalApis, totalVersions,
            activeApis, publishedVersions,
            successRate, trendDto,
            activeMocks, hasPublicMock,
            overall, api, operation,
            environments, recentRuns, versions);
    }
}
