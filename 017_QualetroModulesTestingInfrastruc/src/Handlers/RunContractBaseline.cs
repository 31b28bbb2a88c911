using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Resolves the single spec version a run's endpoint in-scope tests check against.
/// </summary>
internal static class RunContractBaseline
{
    /// <summary>
    /// Version number (e.g. <c>"v2.0"</c>) shared by every endpoint-linked test in
    /// <paramref name="testCases"/>'s scope, or <c>null</c> when the run has no
    /// endpoint-linked test, can't be fully resolved against
    /// <paramref name="versions"/>, or links more than one distinct version.
    /// </summary>
    public static string? ResolveCheckedVersion(
        IEnumerable<TestCase> testCases,
        IReadOnlyDictionary<long, SpecVersionDto> versions)
    {
        var linked = testCases.Where(tc => tc.LinkedEndpointId is not null).ToList();
        // One endpoint-linked test without a spec version makes the whole baseline unresolvable,
        // so null is returned.
        if (linked.Count == 0 || linked.Any(tc => tc.LinkedSpecVersionId is null))
        {
            return null;
        }

        // An id missing from versions maps to null and counts as its own distinct value, so a
        // partial lookup also yields null.
        var distinct = linked
            .Select(tc => versions.TryGetValue(tc.LinkedSpecVersionId!.Value, out var v) ? v.VersionNumber : null)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Two tests linked to "v1.0" and "v2.0" give two entries and return null; all on "v2.0"
        // returns "v2.0".
        return distinct.Count == 1 ? distinct[0] : null;
    }

    /// <summary>Internal spec-version ids every endpoint-linked test in the run resolves.</summary>
    public static IReadOnlyList<long> LinkedVersionIds(IEnumerable<TestCase> testCases) =>
        testCases
            .Where(tc => tc.LinkedEndpointId is not null && tc.LinkedSpecVersionId is not null)
            .Select(tc => tc.LinkedSpecVersionId!.Value)
            .Distinct()
            .ToList();
}
