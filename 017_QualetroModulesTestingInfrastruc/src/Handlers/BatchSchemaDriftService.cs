/*
 * Checks every non-deleted test case linked to an endpoint of a spec against the spec's latest
 * published version and counts how many have drifted. The spec's endpoint ids choose the test
 * cases. The published endpoints are indexed by path and lowercased method, and each case's stored
 * endpoint snapshot is compared with its match. A case whose check throws is logged and counted as
 * unable to compare, and it is left out of the items list. The totals and the latest version
 * number are returned together in a BatchSchemaDriftComputation.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Computes batch schema-drift results for every test case linked to an endpoint of a spec.
/// </summary>
public sealed class BatchSchemaDriftService
{
    private readonly TestingDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly ILogger<BatchSchemaDriftService> _logger;

    public BatchSchemaDriftService(
        TestingDbContext dbContext,
        IApiDesignModule apiDesignModule,
        ILogger<BatchSchemaDriftService> logger)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
        _logger = logger;
    }

    public async Task<BatchSchemaDriftComputation> ComputeAsync(long specId, CancellationToken cancellationToken)
    {
        // This call passes no version id. The ids it returns define which test cases belong to the
        // spec.
        var allDesignEndpoints = await _apiDesignModule.GetEndpointsBySpecAsync(specId, null, cancellationToken);
        // The set feeds the Contains filter in the test case query below.
        var allEndpointIds = allDesignEndpoints.Select(e => e.Id).ToHashSet();

        var testCases = await _dbContext.TestCases
            .AsNoTracking()
            .Include(tc => tc.TestSuite)
            .Where(tc =>
                tc.LinkedEndpointId.HasValue &&
                allEndpointIds.Contains(tc.LinkedEndpointId.Value) &&
                !tc.IsDeleted)
            .ToListAsync(cancellationToken);

        // GetValueOrDefault yields null when the spec has no published version, and then
        // ComputeDrift reports no drift for every case.
        var latest = (await _apiDesignModule.GetLatestPublishedVersionsAsync([specId], cancellationToken))
            .GetValueOrDefault(specId);

        if (testCases.Count == 0)
        {
            // The version number is still returned when there are no linked cases.
            return new BatchSchemaDriftComputation(
                new BatchSchemaDriftResultDto(0, 0, 0, 0, Array.Empty<BatchSchemaDriftItemDto>()),
                latest?.VersionNumber);
        }

        var publishedByKey = new Dictionary<(string Path, string Method), EndpointContractDto>();
        if (latest is not null)
        {
            var publishedEndpoints = await _apiDesignModule.GetEndpointsBySpecAsync(
                specId,
                latest.VersionId,
                cancellationToken);
            foreach (var endpoint in publishedEndpoints)
            {
                // Lowercasing the method lets "GET" and "get" share a key. If two endpoints share
                // a key, the later one overwrites the earlier.
                publishedByKey[(endpoint.Path, endpoint.Method.ToLowerInvariant())] = endpoint;
            }
        }

        var items = new List<BatchSchemaDriftItemDto>();
        var withDrift = 0;
        var cannotCompare = 0;

        foreach (var testCase in testCases)
        {
            // Each case is checked on its own, so one bad snapshot or comparer error does not
            // abort the whole batch.
            try
            {
                var hasDrift = ComputeDrift(
                    testCase.LinkedEndpointSnapshotJson,
                    hasPublishedVersion: latest is not null,
                    publishedByKey);

                if (hasDrift) withDrift++;

                items.Add(new BatchSchemaDriftItemDto(
                    testCase.PublicId,
                    testCase.Name,
                    testCase.TestSuite.PublicId,
                    testCase.TestSuite.Name,
                    hasDrift,
                    hasDrift ? 1 : 0));
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Error checking drift for TestCase {TestCaseId}", testCase.PublicId);
                cannotCompare++;
            }
        }

        // Example: 10 cases, 3 with drift and 1 that threw give 6 without drift, and the items
        // list holds 9 entries.
        var result = new BatchSchemaDriftResultDto(
            testCases.Count,
            withDrift,
            testCases.Count - withDrift - cannotCompare,
            cannotCompare,
            items);

        return new BatchSchemaDriftComputation(result, latest?.VersionNumber);
    }

    /// <summary>
    /// Returns false when nothing is published. It returns true when the snapshot fails to parse,
    /// lacks a path or method, or has no published endpoint with the same path and method.
    /// Otherwise ContractDriftComparer decides.
    /// </summary>
    private static bool ComputeDrift(
        string snapshotJson,
        bool hasPublishedVersion,
        IReadOnlyDictionary<(string Path, string Method), EndpointContractDto> publishedByKey)
    {
        if (!hasPublishedVersion)
        {
            return false;
        }

        var snapshot = ContractDriftComparer.TryParseSnapshot(snapshotJson);
        // The null-conditional also covers TryParseSnapshot returning null.
        if (snapshot?.Path is null || snapshot.Method is null)
        {
            return true;
        }

        var key = (snapshot.Path, snapshot.Method.ToLowerInvariant());
        if (!publishedByKey.TryGetValue(key, out var published))
        {
            return true;
        }

        return ContractDriftComparer.HasDrift(snapshot, published);
    }
}

/// <summary>
/// LatestPublishedVersionNumber is null when the spec has no published version.
/// </summary>
public sealed record BatchSchemaDriftComputation(
    BatchSchemaDriftResultDto Result,
    string? LatestPublishedVersionNumber);
