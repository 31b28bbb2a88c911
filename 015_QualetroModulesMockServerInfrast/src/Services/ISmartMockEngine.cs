/*
 * Declares the smart-mock contract: generating a whole mock body from a JSON schema, and picking a
 * value for a single field from its name, type and format.
 */
using Qualetro.Modules.MockServer.Domain.Models;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

public interface ISmartMockEngine
{
    string GenerateFromSchema(
        string schemaJson,
        IReadOnlyDictionary<string, string>? schemaLookup,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules = null,
        FakerSettings? settings = null);

    /// <summary>
    /// Works on one field at a time; format, extra rules and settings are optional.
    /// </summary>
    SmartMockMatchResult FindMatch(
        string fieldName,
        string? schemaType,
        string? schemaFormat = null,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules = null,
        FakerSettings? settings = null);
}
