/*
 * Lists a project's alert policy assignments as DTOs that carry public IDs and display names in
 * place of internal keys. The project's internal ID is first resolved from its public ID within
 * the caller's organization. Assignments are kept only when neither they nor their policy is
 * soft-deleted, and they are ordered by scope, then creation time. Monitor, environment and API
 * spec details are then fetched in one batch per kind, from the monitoring database, the projects
 * database and the API Design module. Each assignment is mapped against those lookups, and any
 * reference that cannot be resolved becomes null.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Queries.GetAlertPolicyAssignments;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class GetAlertPolicyAssignmentsQueryHandler
    : ICommandHandler<GetAlertPolicyAssignmentsQuery, IReadOnlyList<AlertPolicyAssignmentDto>>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly Qualetro.Modules.ApiDesign.Contracts.IApiDesignModule _apiDesignModule;

    public GetAlertPolicyAssignmentsQueryHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        Qualetro.Modules.ApiDesign.Contracts.IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<IReadOnlyList<AlertPolicyAssignmentDto>> Handle(
        GetAlertPolicyAssignmentsQuery request,
        CancellationToken cancellationToken)
    {
        // Scoping the lookup by OrganizationId means a project public ID from another organization
        // does not resolve here.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Policy is included because the mapping below reads Policy.PublicId and Policy.Name. The
        // two Where clauses keep an assignment only if it and its policy are both live.
        var assignments = await _dbContext.AlertPolicyAssignments
            .AsNoTracking()
            .Include(a => a.Policy)
            .Where(a => a.OrganizationId == request.OrganizationId && !a.IsDeleted)
            .Where(a => a.Policy.ProjectId == projectId && !a.Policy.IsDeleted)
            .OrderBy(a => a.Scope)
            .ThenBy(a => a.CreatedAt)
            .ToListAsync(cancellationToken);

        // Resolve monitor public IDs in bulk
        var monitorIds = assignments
            .Where(a => a.MonitorId.HasValue)
            .Select(a => a.MonitorId!.Value)
            .Distinct()
            .ToList();

        // An empty ID list skips the database round trip. The empty dictionary lets the mapping
        // use TryGetValue the same way in both cases. The Distinct above keeps the Contains list
        // free of repeats.
        var monitorLookup = monitorIds.Count > 0
            ? await _dbContext.Monitors
                .AsNoTracking()
                .Where(m => monitorIds.Contains(m.Id))
                .ToDictionaryAsync(m => m.Id, m => m.PublicId, cancellationToken)
            : new Dictionary<long, Guid>();

        // Resolve environment public IDs in bulk
        var envIds = assignments
            .Where(a => a.EnvironmentId.HasValue)
            .Select(a => a.EnvironmentId!.Value)
            .Distinct()
            .ToList();

        // Environments live in the projects database, so this is a second context. Each value is a
        // (PublicId, Name) tuple, so one lookup fills both DTO fields.
        var envLookup = envIds.Count > 0
            ? await _projectsDbContext.Environments
                .AsNoTracking()
                .Where(e => envIds.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id, e => (e.PublicId, e.Name), cancellationToken)
            : new Dictionary<long, (Guid PublicId, string Name)>();

        // Resolve spec info via API Design module
        var specIds = assignments
            .Where(a => a.ApiSpecId.HasValue)
            .Select(a => a.ApiSpecId!.Value)
            .Distinct()
            .ToList();

        // Spec details come through the API Design module's contract rather than a direct query,
        // returning basic info keyed by internal spec ID.
        var specLookup = specIds.Count > 0
            ? await _apiDesignModule.GetSpecInfoByIdsAsync(specIds)
            : new Dictionary<long, Qualetro.Modules.ApiDesign.Contracts.Dtos.SpecBasicInfoDto>();

        return assignments.Select(a =>
        {
            // A monitor ID with no matching row in the lookup yields null rather than an
            // exception. The environment and spec blocks below do the same.
            Guid? monitorPublicId = a.MonitorId.HasValue && monitorLookup.TryGetValue(a.MonitorId.Value, out var mid) ? mid : null;
            Guid? envPublicId = null;
            string? envName = null;
            if (a.EnvironmentId.HasValue && envLookup.TryGetValue(a.EnvironmentId.Value, out var env))
            {
                envPublicId = env.PublicId;
                envName = env.Name;
            }

            Guid? specPublicId = null;
            string? specName = null;
            if (a.ApiSpecId.HasValue && specLookup.TryGetValue(a.ApiSpecId.Value, out var spec))
            {
                specPublicId = spec.PublicId;
                specName = spec.Name;
            }

            // The Scope enum name is sent in camelCase, so a member named FooBar would be returned
            // as "fooBar".
            return new AlertPolicyAssignmentDto(
                a.PublicId,
                a.Policy.PublicId,
                a.Policy.Name,
                System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(a.Scope.ToString()),
                monitorPublicId,
                envPublicId,
                envName,
                specPublicId,
                specName,
                a.CreatedAt);
        }).ToList();
    }
}
