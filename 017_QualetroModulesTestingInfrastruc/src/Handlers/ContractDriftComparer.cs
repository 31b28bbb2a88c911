/*
 * Parses a stored contract snapshot and reduces contracts to canonical JSON strings, so drift
 * becomes a plain string inequality.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

internal static class ContractDriftComparer
{
    public static EndpointContractDto? TryParseSnapshot(string? snapshotJson)
    {
        if (string.IsNullOrEmpty(snapshotJson))
        {
            return null;
        }

        // Only JsonException is mapped to null; any other exception propagates.
        try
        {
            return EndpointContractJson.Deserialize(snapshotJson);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public static string Canonicalize(EndpointContractDto contract)
    {
        // Lowercasing the method and sorting responses by status code make method casing and
        // response order irrelevant to drift.
        var ordered = new
        {
            contract.Path,
            Method = contract.Method?.ToLowerInvariant(),
            contract.RequestBodySchemaJson,
            ResponseSchemas = contract.ResponseSchemas
                .OrderBy(r => r.StatusCode)
                .Select(r => new { r.StatusCode, r.SchemaJson })
                .ToList(),
        };

        return System.Text.Json.JsonSerializer.Serialize(ordered, EndpointContractJson.Options);
    }

    public static bool HasDrift(EndpointContractDto? snapshot, EndpointContractDto current)
    {
        // A missing snapshot always counts as drift.
        if (snapshot is null)
        {
            return true;
        }

        return !string.Equals(Canonicalize(snapshot), Canonicalize(current), StringComparison.Ordinal);
    }
}
