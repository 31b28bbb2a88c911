/*
 * Checks that a linked endpoint baseline can be synced. It throws NotFoundException when there is
 * no baseline version or when the endpoint is missing from that version's contract, and returns
 * normally otherwise.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Shared guards for linked-baseline sync handlers.
/// </summary>
internal static class LinkedBaselineGuard
{
    public static void EnsureSyncable(LinkedEndpointBaselineDto baseline, string snapshotJson)
    {
        if (!baseline.HasBaseline)
        {
            throw new NotFoundException(
                "Linked endpoint has no version to sync from.", "LINKED_ENDPOINT_NOT_FOUND");
        }

        // For this message the stored snapshot supplies the method and path. Describe adds a
        // leading space, as in " GET /items", so when parsing yields null the text reads "The
        // linked endpoint no longer exists...".
        if (baseline.Contract is null)
        {
            var describe = Describe(ContractDriftComparer.TryParseSnapshot(snapshotJson));
            throw new NotFoundException(
                $"The linked endpoint{describe} no longer exists in version v{baseline.VersionNumber}. " +
                $"Re-link the test case to an endpoint in that version.",
                "ENDPOINT_MISSING_IN_VERSION");
        }
    }

    private static string Describe(EndpointContractDto? snapshot) =>
        snapshot is not null
            ? $" {snapshot.Method.ToUpperInvariant()} {snapshot.Path}"
            : string.Empty;
}
