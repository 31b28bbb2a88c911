/*
 * Decides whether the endpoint contract saved on a test case has drifted from the endpoint's
 * present contract, and lists the changed fields. Handle loads the test case and parses its stored
 * snapshot with ContractDriftComparer. It then fetches either the contract for the spec version
 * the test case was linked to, or the contract pinned for the resolved test environment.
 * BuildResult uses the comparer's canonical check to decide drift, and only then calls
 * DetectChanges for the field-by-field list.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Testing.Application.Queries.CheckSchemaDrift;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class CheckSchemaDriftQueryHandler : IQueryHandler<CheckSchemaDriftQuery, SchemaDriftResultDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly ITestEnvironmentResolver _environmentResolver;

    public CheckSchemaDriftQueryHandler(
        TestingDbContext dbContext,
        IApiDesignModule apiDesignModule,
        ITestEnvironmentResolver environmentResolver)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
        _environmentResolver = environmentResolver;
    }

    public async Task<SchemaDriftResultDto> Handle(CheckSchemaDriftQuery request, CancellationToken cancellationToken)
    {
        // Soft-deleted test cases are excluded, so they get the same not-found error as ids that
        // never existed.
        var testCase = await _dbContext.TestCases
            .AsNoTracking()
            .FirstOrDefaultAsync(tc => tc.PublicId == request.TestCasePublicId && !tc.IsDeleted, cancellationToken);

        if (testCase is null)
        {
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");
        }

        // This check is what makes the later LinkedEndpointId.Value reads valid on both paths.
        if (testCase.LinkedEndpointId is null)
        {
            throw new ValidationException("Test case is not linked to an endpoint.", "NOT_LINKED");
        }

        var snapshotJson = testCase.LinkedEndpointSnapshotJson;
        // A missing or malformed snapshot yields null here instead of an error; later steps report
        // that as drift.
        var snapshotDto = ContractDriftComparer.TryParseSnapshot(snapshotJson);
        // Only the linked id is passed, so the second tuple element is always null and is
        // discarded.
        var (linkedVersionNumber, _) = await ResolveVersionNumbersAsync(
            testCase.LinkedSpecVersionId, null, cancellationToken);

        // If the flag is set but no linked version id is stored, control falls through to the
        // environment path. On this path both reported version numbers are the linked one.
        if (request.CheckAgainstLinkedVersion && testCase.LinkedSpecVersionId is not null)
        {
            var detachedContract = await _apiDesignModule.GetEndpointContractForVersionAsync(
                testCase.LinkedEndpointId.Value,
                testCase.LinkedSpecVersionId.Value,
                cancellationToken);

            return BuildResult(snapshotDto, snapshotJson, detachedContract, linkedVersionNumber, linkedVersionNumber);
        }

        var resolvedEnv = await _environmentResolver.ResolveForTestCaseAsync(
            request.TestCasePublicId,
            request.EnvironmentPublicId,
            cancellationToken);

        var current = await _apiDesignModule.GetPinnedContractForEndpointAsync(
            testCase.LinkedEndpointId.Value,
            resolvedEnv,
            cancellationToken);

        // Without a pinned baseline there is nothing to compare against, so no drift is reported
        // and the current JSON stays null, whatever the snapshot holds.
        if (!current.HasBaseline)
        {
            return new SchemaDriftResultDto(false, null, snapshotJson, [], linkedVersionNumber, current.VersionNumber);
        }

        return BuildResult(snapshotDto, snapshotJson, current.Contract, linkedVersionNumber, current.VersionNumber);
    }

    private static SchemaDriftResultDto BuildResult(
        EndpointContractDto? snapshotDto,
        string? snapshotJson,
        EndpointContractDto? current,
        string? linkedVersionNumber,
        string? currentVersionNumber)
    {
        // A null contract is taken to mean the endpoint is gone, which gives drift with a single
        // endpoint change.
        if (current is null)
        {
            return new SchemaDriftResultDto(
                true,
                null,
                snapshotJson,
                [new SchemaDriftChange("endpoint", "deleted", "exists", null)],
                linkedVersionNumber,
                currentVersionNumber);
        }

        // The contract is serialized before the drift test so that both the drift and no-drift
        // results carry it.
        var currentJson = EndpointContractJson.Serialize(current);

        if (!ContractDriftComparer.HasDrift(snapshotDto, current))
        {
            return new SchemaDriftResultDto(false, currentJson, snapshotJson, [], linkedVersionNumber, currentVersionNumber);
        }

        var changes = DetectChanges(snapshotDto, current);
        return new SchemaDriftResultDto(true, currentJson, snapshotJson, changes, linkedVersionNumber, currentVersionNumber);
    }

    private async Task<(string? linkedVersionNumber, string? currentVersionNumber)> ResolveVersionNumbersAsync(
        long? linkedSpecVersionId,
        long? currentSpecVersionId,
        CancellationToken cancellationToken)
    {
        // The set collapses equal linked and current ids into one lookup. When both ids are null,
        // the API design module is not called at all.
        var ids = new HashSet<long>();
        if (linkedSpecVersionId.HasValue)
        {
            ids.Add(linkedSpecVersionId.Value);
        }

        if (currentSpecVersionId.HasValue)
        {
            ids.Add(currentSpecVersionId.Value);
        }

        if (ids.Count == 0)
        {
            return (null, null);
        }

        var versions = await _apiDesignModule.GetSpecVersionsByIdsAsync(ids.ToList(), cancellationToken);

        string? linkedNumber = null;
        // An id missing from the returned dictionary leaves its number null; no error is raised.
        if (linkedSpecVersionId.HasValue && versions.TryGetValue(linkedSpecVersionId.Value, out var linked))
        {
            linkedNumber = linked.VersionNumber;
        }

        string? currentNumber = null;
        if (currentSpecVersionId.HasValue && versions.TryGetValue(currentSpecVersionId.Value, out var current))
        {
            currentNumber = current.VersionNumber;
        }

        return (linkedNumber, currentNumber);
    }

    private static List<SchemaDriftChange> DetectChanges(
        EndpointContractDto? snapshot,
        EndpointContractDto current)
    {
        var changes = new List<SchemaDriftChange>();

        // With no usable snapshot, the only change reported is a single added schema entry.
        if (snapshot is null)
        {
            changes.Add(new SchemaDriftChange("schema", "added", null, "present"));
            return changes;
        }

        if (!string.Equals(snapshot.Path, current.Path, StringComparison.Ordinal))
        {
            changes.Add(new SchemaDriftChange("path", "modified", snapshot.Path, current.Path));
        }

        // The method is compared case-insensitively, so "GET" against "get" is no change, but a
        // reported change keeps both original casings. The path, by contrast, is compared exactly.
        if (!string.Equals(snapshot.Method?.ToLowerInvariant(), current.Method?.ToLowerInvariant(), StringComparison.Ordinal))
        {
            changes.Add(new SchemaDriftChange("method", "modified", snapshot.Method, current.Method));
        }

        // Schemas are compared as raw text, so a whitespace or key-order difference alone counts
        // as a modification.
        if (!string.Equals(snapshot.RequestBodySchemaJson, current.RequestBodySchemaJson, StringComparison.Ordinal))
        {
            changes.Add(new SchemaDriftChange(
                "requestBodySchemaJson",
                "modified",
                snapshot.RequestBodySchemaJson,
                current.RequestBodySchemaJson));
        }

        var snapshotResponses = NormalizeResponses(snapshot);
        var currentResponses = NormalizeResponses(current);
        if (!string.Equals(snapshotResponses, currentResponses, StringComparison.Ordinal))
        {
            changes.Add(new SchemaDriftChange("responseSchemas", "modified", snapshotResponses, currentResponses));
        }

        // This fallback guarantees that a drift result always lists at least one change, even when
        // the canonical forms differ but no field check above catches the difference.
        if (changes.Count == 0)
        {
            changes.Add(new SchemaDriftChange("contract", "modified", null, null));
        }

        return changes;
    }

    private static string NormalizeResponses(EndpointContractDto contract)
    {
        // Responses are sorted by status code before serializing, so [404, 200] and [200, 404]
        // with the same schemas give equal strings. Entries sharing a status code keep their
        // original order.
        return System.Text.Json.JsonSerializer.Serialize(
            contract.ResponseSchemas.OrderBy(r => r.StatusCode).Select(r => new { r.StatusCode, r.SchemaJson }).ToList(),
            EndpointContractJson.Options);
    }
}
