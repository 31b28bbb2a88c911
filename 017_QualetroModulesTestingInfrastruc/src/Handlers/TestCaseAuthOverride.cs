using System.Text.Json;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.ValueObjects;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Helpers for a test case's per-request auth override payload.
/// </summary>
internal static class TestCaseAuthOverride
{
    /// <summary>
    /// Reads the auth type from a test case's per-request auth override payload, or <c>null</c>
    /// when the mode is not <see cref="AuthMode.Custom"/> or the type cannot be determined.
    /// Expected JSON shape: <c>{"type":"Bearer", ...}</c>. Other shapes return <c>null</c>.
    /// </summary>
    public static string? ExtractAuthType(AuthMode mode, string? authOverrideJson)
    {
        // Only Custom carries a per-request payload; null or empty JSON also yields null.
        if (mode != AuthMode.Custom || string.IsNullOrEmpty(authOverrideJson))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(authOverrideJson);
            // A missing or non-string "type" returns null, so {"type":5} is treated as
            // undetermined.
            if (doc.RootElement.TryGetProperty("type", out var typeProp) &&
                typeProp.ValueKind == JsonValueKind.String)
            {
                return typeProp.GetString();
            }
        }
        catch (JsonException)
        {
            // Malformed JSON is reported as an undetermined type rather than an error.
            return null;
        }

        return null;
    }
}
