using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.MockServer.Contracts.Dtos;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Evaluates whether a mock rule's pinned endpoint contract has drifted from the endpoint's
/// latest published contract.
/// </summary>
public sealed class MockRuleDriftEvaluator
{
    private static readonly MockRuleDriftResultDto NoDrift =
        new(false, Array.Empty<MockRuleDriftChange>(), null, null);

    private readonly IApiDesignModule _apiDesignModule;

    public MockRuleDriftEvaluator(IApiDesignModule apiDesignModule)
    {
        _apiDesignModule = apiDesignModule;
    }

    /// <param name="sourceEndpointId">The rule's lineage endpoint — null ⇒ no drift.</param>
    /// <param name="sourceSpecVersionId">The rule's pinned SpecVersion — null ⇒ no drift.</param>
    public async Task<MockRuleDriftResultDto> EvaluateAsync(long? sourceEndpointId, long? sourceSpecVersionId, CancellationToken cancellationToken)
    {
        // A rule with no endpoint or no pinned version has nothing to compare against, so drift is
        // reported as false.
        if (!sourceEndpointId.HasValue || !sourceSpecVersionId.HasValue)
        {
            return NoDrift;
        }

        // For a pinned version in one of these states, drift is not reported.
        var pinnedVersion = await ResolveVersionAsync(sourceSpecVersionId.Value, cancellationToken);
        // An unresolved pinned version (null) is not treated as deprecated; evaluation
        // continues with a null version number.
        if (pinnedVersion is not null && pinnedVersion.Status is VersionStatus.Deprecated)
        {
            return NoDrift;
        }

        var pinnedVersionNumber = pinnedVersion?.VersionNumber;

        var pinned = await _apiDesignModule.GetEndpointContractForVersionAsync(
            sourceEndpointId.Value, sourceSpecVersionId.Value, cancellationToken);

        var current = await _apiDesignModule.GetLatestPublishedContractForEndpointAsync(
            sourceEndpointId.Value, cancellationToken);

        // With no published baseline for the endpoint there is nothing to drift from, so no drift
        // is reported.
        if (!current.HasBaseline)
        {
            return new MockRuleDriftResultDto(false, Array.Empty<MockRuleDriftChange>(), pinnedVersionNumber, current.VersionNumber);
        }

        // A baseline exists but the endpoint is absent from it; this is reported as a deletion
        // rather than run through the comparer.
        if (current.Contract == null)
        {
            return new MockRuleDriftResultDto(true, [new MockRuleDriftChange("endpoint", "deleted", "exists", null)],
                pinnedVersionNumber, current.VersionNumber);
        }

        // The cheap whole-contract check runs first; per-field changes are built only when it
        // finds drift.
        if (!MockContractDriftComparer.HasDrift(pinned, current.Contract))
        {
            return new MockRuleDriftResultDto(false, Array.Empty<MockRuleDriftChange>(), pinnedVersionNumber, current.VersionNumber);
        }

        var changes = MockContractDriftComparer.DetectChanges(pinned, current.Contract);
        return new MockRuleDriftResultDto(true, changes, pinnedVersionNumber, current.VersionNumber);
    }

    /// <summary>
    /// Looks up a single id through the batch API; returns null when the id is absent from the
    /// result.
    /// </summary>
    private async Task<SpecVersionDto?> ResolveVersionAsync(long specVersionId, CancellationToken cancellationToken)
    {
        var versions = await _apiDesignModule.GetSpecVersionsByIdsAsync([specVersionId], cancellationToken);
        return versions.TryGetValue(specVersionId, out var version) ? version : null;
    }
}
