/*
 * Decides whether a rule's pinned endpoint contract differs from a current contract, and lists
 * which fields changed. HasDrift compares the canonical JSON strings that Canonicalize builds.
 * DetectChanges compares the same fields one at a time, using the same normalisation of lowercase
 * method and responses ordered by status code, so it reports the fields behind that difference.
 * Path and both schema JSON strings are compared exactly and ordinally, so whitespace or key-order
 * changes inside schema text count as drift.
 */
using System.Text.Json;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.MockServer.Contracts.Dtos;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Canonical comparison for <see cref="EndpointContractDto"/>. This implementation serialises the two
/// contracts over a fixed field set with the shared contract JSON options and compares the strings
/// ordinally; response schemas are ordered by status code so the output is deterministic.
/// </summary>
internal static class MockContractDriftComparer
{
    /// <summary>
    /// The method is lowercased, so "GET" and "get" give the same string, and a null method stays
    /// null. Responses are sorted by status code, so [404, 200] and [200, 404] serialise
    /// identically. OrderBy is a stable sort, so entries sharing a status code keep their input
    /// order.
    /// </summary>
    public static string Canonicalize(EndpointContractDto contract)
    {
        return JsonSerializer.Serialize(new
        {
            path = contract.Path,
            method = contract.Method?.ToLowerInvariant(),
            requestBodySchemaJson = contract.RequestBodySchemaJson,
            responseSchemas = contract.ResponseSchemas.OrderBy(r => r.StatusCode).Select(r => new
            {
                statusCode = r.StatusCode,
                schemaJson = r.SchemaJson,
            }).ToList(),
        }, EndpointContractJson.Options);
    }

    public static bool HasDrift(EndpointContractDto pinned, EndpointContractDto current)
    {
        // Only pinned is null-checked here. EvaluateAsync handles a null current contract before
        // calling in.
        if (pinned == null)
        {
            return true;
        }

        return !string.Equals(Canonicalize(pinned), Canonicalize(current), StringComparison.Ordinal);
    }

    public static List<MockRuleDriftChange> DetectChanges(EndpointContractDto pinned, EndpointContractDto current)
    {
        var changes = new List<MockRuleDriftChange>();
        if (pinned == null)
        {
            // A missing pinned contract is reported as one "added" change, with no old value and
            // "present" as the new value.
            changes.Add(new MockRuleDriftChange("schema", "added", null, "present"));
            return changes;
        }

        if (!string.Equals(pinned.Path, current.Path, StringComparison.Ordinal))
        {
            changes.Add(new MockRuleDriftChange("path", "modified", pinned.Path, current.Path));
        }

        // Methods are compared ignoring case but reported in their raw form. For example, "GET"
        // against "post" yields a change from "GET" to "post".
        var pinnedMethod = pinned.Method?.ToLowerInvariant();
        var currentMethod = current.Method?.ToLowerInvariant();
        if (!string.Equals(pinnedMethod, currentMethod, StringComparison.Ordinal))
        {
            changes.Add(new MockRuleDriftChange("method", "modified", pinned.Method, current.Method));
        }

        if (!string.Equals(pinned.RequestBodySchemaJson, current.RequestBodySchemaJson, StringComparison.Ordinal))
        {
            changes.Add(new MockRuleDriftChange("requestBodySchemaJson", "modified",
                pinned.RequestBodySchemaJson, current.RequestBodySchemaJson));
        }

        // All responses are compared as one serialised array. A change under any status code
        // therefore gives a single responseSchemas entry whose old and new values are the full
        // arrays.
        var pinnedResponses = NormalizeResponses(pinned);
        var currentResponses = NormalizeResponses(current);
        if (!string.Equals(pinnedResponses, currentResponses, StringComparison.Ordinal))
        {
            changes.Add(new MockRuleDriftChange("responseSchemas", "modified", pinnedResponses, currentResponses));
        }

        // If no individual field differed, surface the whole-contract change
        // so callers still learn something drifted.
        if (changes.Count == 0)
        {
            changes.Add(new MockRuleDriftChange("contract", "modified", null, null));
        }

        return changes;
    }

    private static string NormalizeResponses(EndpointContractDto contract)
    {
        var ordered = contract.ResponseSchemas.OrderBy(r => r.StatusCode)
            .Select(r => new { statusCode = r.StatusCode, schemaJson = r.SchemaJson })
            .ToList();
        return JsonSerializer.Serialize(ordered, EndpointContractJson.Options);
    }
}
