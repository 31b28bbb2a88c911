/*
 * Builds and parses rule keys of the form conditionType:dataType:conditionDetails, with both enum
 * names written in lower case. ParseKey reverses GenerateKey because it matches enum names
 * ignoring case. Malformed keys raise ValidationException with code INVALID_RULE_KEY.
 */
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

public static class BuiltInRuleKeyHelper
{
    public static string GenerateKey(MatchingConditionType conditionType, MatchingDataType dataType, string conditionDetails)
    {
        return $"{conditionType.ToString().ToLowerInvariant()}:{dataType.ToString().ToLowerInvariant()}:{conditionDetails}";
    }

    public static (MatchingConditionType ConditionType, MatchingDataType DataType, string ConditionDetails) ParseKey(string ruleKey)
    {
        // The limit of three parts keeps later colons inside the details, so "regex:string:a:b"
        // yields details "a:b" rather than failing the length check.
        var parts = ruleKey.Split(':', 3);

        if (parts.Length != 3)
        {
            throw new ValidationException(
                "Invalid rule key format. Expected 'conditionType:dataType:conditionDetails'.",
                "INVALID_RULE_KEY");
        }

        if (!Enum.TryParse<MatchingConditionType>(parts[0], ignoreCase: true, out var conditionType))
        {
            throw new ValidationException(
                $"Invalid condition type '{parts[0]}'. Valid values: Exact, Wildcard, Regex.",
                "INVALID_RULE_KEY");
        }

        if (!Enum.TryParse<MatchingDataType>(parts[1], ignoreCase: true, out var dataType))
        {
            throw new ValidationException(
                $"Invalid data type '{parts[1]}'. Valid values: Any, String, Integer, Number, Boolean.",
                "INVALID_RULE_KEY");
        }

        return (conditionType, dataType, parts[2]);
    }
}
