/*
 * Restores a recorded snapshot in two phases. First it sends the recorded resources' cleanup calls
 * through the HTTP proxy in descending Order, under the environment's read-only guard. Then, when
 * a base seed is given, it re-runs that seed's pre-run sequence and rebuilds the resource list
 * from the run. Failed cleanup calls only add warnings. The restore fails only when the recorded
 * state cannot be parsed or the re-seed fails, and the returned phase names where it stopped. A
 * successful outcome also carries the re-recorded resource JSON and warnings.
 */
using System.Diagnostics;
using System.Text.Json;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Modules.Testing.Infrastructure.Handlers.Seeds;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Modules.Testing.Infrastructure.Services.Seeds;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Snapshots;

public class SnapshotRestoreService(
    IHttpProxyService httpProxyService,
    ISeedExecutionService seedExecutionService,
    IReadOnlyEnvironmentGuardResolver readOnlyGuardResolver) : ISnapshotRestoreService
{
    /// <summary>
    /// The same options are used to read and write resources, so recorded state round-trips with
    /// camel-case property names.
    /// </summary>
    private static readonly JsonSerializerOptions ResourceJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    public async Task<SnapshotRestoreOutcome> RestoreAsync(
        Snapshot snapshot,
        IReadOnlyList<EnvironmentVariableDto> envVariables,
        FixtureCache fixtureCache,
        Seed? baseSeed,
        CancellationToken cancellationToken,
        SeedExecutionContext? seedContext = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(envVariables);
        ArgumentNullException.ThrowIfNull(fixtureCache);

        var totalStopwatch = Stopwatch.StartNew();
        var cleanupResults = new List<SnapshotCleanupStepResultDto>();
        var warnings = new List<string>();

        // Without a seed context there is no organization or environment to look up, so cleanup
        // calls get the None guard.
        var readOnlyTarget = seedContext is not null
            ? await readOnlyGuardResolver.ResolveAsync(
                seedContext.OrganizationId,
                seedContext.ProjectPublicId,
                seedContext.EnvironmentPublicId,
                cancellationToken)
            : ReadOnlyTargetGuard.None;

        List<SnapshotResource> resources;
        try
        {
            resources = DeserializeResources(snapshot.RecordedStateJson);
        }
        catch (JsonException ex)
        {
            totalStopwatch.Stop();
            return new SnapshotRestoreOutcome(
                new SnapshotRestoreResultDto(
                    Success: false,
                    Phase: "cleanup",
                    ElapsedMilliseconds: totalStopwatch.ElapsedMilliseconds,
                    CleanupResults: cleanupResults,
                    ReSeedResult: null,
                    Warnings: warnings,
                    Error: $"Failed to parse recorded state: {ex.Message}"),
                null,
                null);
        }

        // The highest Order is cleaned first, so a resource recorded at Order 3 is removed before
        // the one at Order 1.
        var orderedResources = resources.OrderByDescending(r => r.Order);

        foreach (var resource in orderedResources)
        {
            // Cancellation only stops further cleanup calls. Execution still goes on to the
            // re-seed step with the same token.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            var stepStopwatch = Stopwatch.StartNew();
            var response = await httpProxyService.ExecuteRequestAsync(
                resource.Url,
                resource.Method.ToUpperInvariant(),
                null,
                null,
                30,
                readOnlyTarget,
                cancellationToken);

            stepStopwatch.Stop();

            // One failed cleanup call must not abort the restore: answers other than 2xx or 404
            // are recorded as warnings and the remaining steps still run.
            bool lenient = response.Error is null
                && (IsSuccess(response.StatusCode) || response.StatusCode == 404);

            if (!lenient)
            {
                warnings.Add(
                    $"Cleanup {resource.Method} {resource.Url} returned {response.StatusCode}" +
                    (response.Error is not null ? $" ({response.Error})" : string.Empty) +
                    " — ignoring so the restore can proceed.");
            }

            // A status of 0 is stored as null. A failed step's error falls back to "Unexpected
            // status N" when the proxy gave no error text.
            cleanupResults.Add(new SnapshotCleanupStepResultDto(
                resource.Order,
                resource.Method,
                resource.Url,
                lenient,
                response.StatusCode == 0 ? null : response.StatusCode,
                lenient ? null : (response.Error ?? $"Unexpected status {response.StatusCode}"),
                stepStopwatch.ElapsedMilliseconds));
        }

        SeedExecutionResultDto? reseed = null;
        string? rerecordedJson = null;
        string? rerecordedWarnings = null;

        if (baseSeed is not null)
        {
            // The re-seed gets an empty fixture dictionary; only the fixture cache is passed on.
            var emptyFixtures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            reseed = await seedExecutionService.ExecuteAsync(
                baseSeed,
                baseSeed.PreRunSequenceJson,
                envVariables,
                emptyFixtures,
                fixtureCache,
                cancellationToken,
                seedContext);

            // A failed re-seed ends the restore with phase reseed and keeps the cleanup results
            // already gathered.
            if (!reseed.Success)
            {
                totalStopwatch.Stop();
                return new SnapshotRestoreOutcome(
                    new SnapshotRestoreResultDto(
                        Success: false,
                        Phase: "reseed",
                        ElapsedMilliseconds: totalStopwatch.ElapsedMilliseconds,
                        CleanupResults: cleanupResults,
                        ReSeedResult: reseed,
                        Warnings: warnings,
                        Error: reseed.Error ?? "Re-seed failed."),
                    null,
                    null);
            }

            // The sequence is parsed again and combined with the re-seed result to rebuild the
            // resource list from this run.
            var parseResult = SeedHandlerHelpers.ParseToDomain(baseSeed.PreRunSequenceJson);
            var rebuild = SnapshotResourceBuilder.Build(parseResult, reseed);

            foreach (var warning in rebuild.Warnings)
            {
                warnings.Add($"Re-record: {warning}");
            }

            rerecordedJson = SerializeResources(rebuild.Resources);
            // Warnings stay null when there are none; otherwise they are stored as a JSON array of
            // strings.
            rerecordedWarnings = rebuild.Warnings.Count == 0
                ? null
                : JsonSerializer.Serialize(rebuild.Warnings, ResourceJsonOptions);
        }

        totalStopwatch.Stop();

        // Reaching this point means success even if every cleanup call failed. Without a base
        // seed, both re-recorded values stay null.
        return new SnapshotRestoreOutcome(
            new SnapshotRestoreResultDto(
                Success: true,
                Phase: "complete",
                ElapsedMilliseconds: totalStopwatch.ElapsedMilliseconds,
                CleanupResults: cleanupResults,
                ReSeedResult: reseed,
                Warnings: warnings,
                Error: null),
            rerecordedJson,
            rerecordedWarnings);
    }

    private static bool IsSuccess(int statusCode) => statusCode is >= 200 and < 300;

    private static List<SnapshotResource> DeserializeResources(string? json)
    {
        // Blank input and the literal [] return an empty list at once. A JSON null also yields an
        // empty list rather than null.
        if (string.IsNullOrWhiteSpace(json) || json == "[]")
        {
            return [];
        }

        return JsonSerializer.Deserialize<List<SnapshotResource>>(json, ResourceJsonOptions) ?? [];
    }

    /// <summary>
    /// Writes resources in the same camel-case format that DeserializeResources reads back.
    /// </summary>
    public static string SerializeResources(IReadOnlyList<SnapshotResource> resources) =>
        JsonSerializer.Serialize(resources, ResourceJsonOptions);
}
