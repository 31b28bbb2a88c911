/*
 * Turns a request to monitor selected endpoints of an API specification into one batch of monitor
 * provisions. Handle checks the batch size and resolves the project, environment, specification
 * and spec version into internal ids. It then matches each requested endpoint against the
 * endpoints listed for that version. Selections with no match become warnings and count as
 * skipped. Matched ones go to the provisioning service in a single call, together with a shared
 * context of project-wide defaults, and its created monitors, warnings and skip count are merged
 * with the local ones into the response.
 */
namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Application.Commands.BulkCreateMonitors;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

/// <summary>
/// Creates multiple monitors at once based on selected endpoints from an API specification.
/// Validates environment and spec as siblings within the project, resolves latest spec version,
/// and delegates to <see cref="IMonitorProvisioningService"/> for per-endpoint creation.
/// </summary>
public class BulkCreateMonitorsCommandHandler : ICommandHandler<BulkCreateMonitorsCommand, BulkCreateMonitorsResponse>
{
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly IMonitorProvisioningService _provisioningService;

    public BulkCreateMonitorsCommandHandler(
        ProjectsDbContext projectsDbContext,
        IApiDesignModule apiDesignModule,
        IMonitorProvisioningService provisioningService)
    {
        _projectsDbContext = projectsDbContext;
        _apiDesignModule = apiDesignModule;
        _provisioningService = provisioningService;
    }

    public async Task<BulkCreateMonitorsResponse> Handle(
        BulkCreateMonitorsCommand request,
        CancellationToken cancellationToken)
    {
        // An empty selection returns an all-zero response before any lookup, so the project,
        // environment and spec are not checked at all.
        if (request.Endpoints.Count == 0)
            return new BulkCreateMonitorsResponse(0, 0, [], []);

        // Exactly 50 selections pass, while 51 or more throw before any database or module call.
        if (request.Endpoints.Count > 50)
            throw new ValidationException("Cannot create more than 50 monitors at once.", "BULK_LIMIT_EXCEEDED");

        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Both resolved as siblings within the project (no parent chain).
        var environment = await _projectsDbContext.Environments
            .AsNoTracking()
            .Where(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == projectId)
            .Select(e => new { e.Id, e.PublicId, e.BaseUrl })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Environment not found or does not belong to the project.", "ENVIRONMENT_NOT_FOUND");

        // A missing base URL becomes an empty string, so the provisioning context always gets a
        // non-null value.
        var baseUrl = environment.BaseUrl ?? "";

        var specId = await _apiDesignModule.GetSpecIdInProjectAsync(
            request.SpecPublicId, projectId, cancellationToken)
            ?? throw new NotFoundException("API specification not found.", "SPEC_NOT_FOUND");

        var specBasePath = await _apiDesignModule.GetSpecBasePathAsync(specId, cancellationToken) ?? "";

        // Only an explicitly requested version is pinned. When the latest published version is
        // used instead, pinnedSpecVersionId stays null in the context.
        long? pinnedSpecVersionId = null;
        long? specVersionId;
        if (request.SpecVersionPublicId.HasValue)
        {
            specVersionId = await _apiDesignModule.GetSpecVersionIdInSpecAsync(
                request.SpecVersionPublicId.Value, specId, cancellationToken)
                ?? throw new NotFoundException("Spec version not found.", "SPEC_VERSION_NOT_FOUND");
            pinnedSpecVersionId = specVersionId;
        }
        else
        {
            var latestVersions = await _apiDesignModule.GetLatestPublishedVersionsAsync([specId], cancellationToken);
            // If the spec has no published version, specVersionId stays null and the endpoint list
            // below is empty, so every selection is skipped with a warning.
            specVersionId = latestVersions.GetValueOrDefault(specId)?.VersionId;
        }

        var endpoints = specVersionId.HasValue
            ? await _apiDesignModule.GetEndpointsForMonitoringAsync(specId, specVersionId, cancellationToken)
            : Array.Empty<EndpointMonitoringInfoDto>();

        var endpointMap = endpoints.ToDictionary(e => e.PublicId);

        var items = new List<MonitorProvisionItem>();
        var warnings = new List<string>();
        var skipped = 0;

        foreach (var selection in request.Endpoints)
        {
            // Repeated selections of the same endpoint are not merged, so each one adds its own
            // provision item.
            if (!endpointMap.TryGetValue(selection.EndpointPublicId, out var endpoint))
            {
                warnings.Add($"Endpoint {selection.EndpointPublicId} not found in specification — skipped.");
                skipped++;
                continue;
            }

            items.Add(new MonitorProvisionItem(
                endpoint,
                selection.IntervalSecondsOverride,
                selection.ExpectedStatusCodeOverride,
                selection.NameOverride,
                selection.PathParameterValues));
        }

        // Parsing ignores case, and a numeric string also parses. A null, empty or unrecognised
        // value leaves the default mode null.
        SchemaValidationMode? defaultSchemaMode = Enum.TryParse<SchemaValidationMode>(
            request.DefaultSchemaMode, true, out var mode) ? mode : null;

        var ctx = new MonitorProvisionContext(
            projectId,
            request.OrganizationId,
            environment.Id,
            baseUrl,
            specBasePath,
            pinnedSpecVersionId,
            request.DefaultIntervalSeconds,
            request.DefaultTimeoutSeconds,
            defaultSchemaMode,
            request.CreatorUserId);

        var result = await _provisioningService.ProvisionAsync(ctx, items, cancellationToken);
        // Every DTO gets the environment public id read earlier.
        var created = result.Created.Select(m => m.ToDto(environmentPublicId: environment.PublicId)).ToList();
        warnings.AddRange(result.Warnings);
        // Skipped counts both local misses and the items the provisioning service skipped. For
        // example, with 5 selections and 1 unmatched, 4 items are sent; if the service creates 3
        // and skips 1, the response reports 3 created and 2 skipped.
        return new BulkCreateMonitorsResponse(result.Created.Count, skipped + result.Skipped, created, warnings);
    }
}
