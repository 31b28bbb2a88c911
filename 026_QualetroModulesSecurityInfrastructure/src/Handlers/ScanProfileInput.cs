using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Domain.Entities;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// The checks that creating and updating a scan profile share: a name unique in the project,
/// positive limits, the environment and specification of the project, and personas of the
/// project as the assignments' keys. Applies the values to the profile when they pass.
/// </summary>
internal static class ScanProfileInput
{
    public static async Task ApplyAsync(
        ScanProfile profile, SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, ApiDesignDbContext apiDesignDbContext,
        string name, string? description, Guid environmentPublicId, Guid apiSpecificationPublicId,
        IReadOnlyDictionary<string, bool> scannerSelection, IReadOnlyDictionary<string, IReadOnlyList<string>> personaAssignments,
        IReadOnlyList<Guid> excludedEndpointPublicIds, int maxConcurrentRequests, int requestDelayMs,
        int requestTimeBudgetSeconds, bool enableRateLimitProbe, int maxProbePayloadBytes,
        FuzzingIntensity fuzzingIntensity, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw ValidationException.ForProperty("Name", "A scan profile needs a name.");
        // Zero delay and a zero payload cap are allowed. Concurrency and time budget need at least
        // 1.
        if (maxConcurrentRequests < 1 || requestDelayMs < 0 || requestTimeBudgetSeconds < 1 || maxProbePayloadBytes < 0)
            throw new ValidationException("Concurrency and time budget must be at least 1, delay and payload cap at least 0.");
        // The same trimmed-name rule as for personas. Excluding the profile itself lets an update
        // keep its name.
        if (await dbContext.ScanProfiles.AnyAsync(p => p.ProjectId == profile.ProjectId && p.Id != profile.Id && p.Name == name.Trim(), ct))
            throw new ConflictException($"A scan profile named '{name.Trim()}' already exists in this project.");
        // The environment and the specification must both belong to the profile's project, or the
        // result is NotFound, not a validation error.
        if (!await projectsDbContext.Environments.AnyAsync(e => e.PublicId == environmentPublicId && e.ProjectId == profile.ProjectId, ct))
            throw new NotFoundException("Environment", environmentPublicId);
        if (!await apiDesignDbContext.ApiSpecifications.AnyAsync(s => s.PublicId == apiSpecificationPublicId && s.ProjectId == profile.ProjectId, ct))
            throw new NotFoundException("ApiSpecification", apiSpecificationPublicId);

        // Every key must parse and match a persona of this project. Keys written in different GUID
        // formats or cases parse to the same id and count once.
        var personaIds = personaAssignments.Keys.Select(k => Guid.TryParse(k, out var id) ? id : Guid.Empty).ToList();
        // The count is over personas, so an id listed twice matches only once. That is why the
        // other side of the check uses Distinct.
        var known = await dbContext.Personas.CountAsync(p => p.ProjectId == profile.ProjectId && personaIds.Contains(p.PublicId), ct);
        if (known != personaIds.Distinct().Count())
            throw ValidationException.ForProperty("PersonaAssignments", "Every key must be the id of a persona of this project.");

        // Scanner selection, persona assignments and exclusions are stored as serialized JSON
        // strings. Limits and intensity are stored as given.
        profile.Update(name.Trim(), description, environmentPublicId, apiSpecificationPublicId,
            JsonSerializer.Serialize(scannerSelection), JsonSerializer.Serialize(personaAssignments),
            JsonSerializer.Serialize(excludedEndpointPublicIds), maxConcurrentRequests, requestDelayMs,
            requestTimeBudgetSeconds, enableRateLimitProbe, maxProbePayloadBytes, fuzzingIntensity);
    }
}
