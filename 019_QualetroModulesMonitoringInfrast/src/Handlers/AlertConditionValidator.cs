/*
 * Validates alert rule conditions by parsing a type name into MonitorAlertType, deserializing the
 * JSON condition into the record for that type, and range-checking its numeric or severity fields.
 * Rule violations and malformed JSON both surface as ValidationException, each with its own error
 * code.
 */
using System.Text.Json;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Domain.ValueObjects;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

internal static class AlertConditionValidator
{
    /// <summary>
    /// Conditions are read the way the alert evaluator reads them: camelCase, case-insensitive.
    /// </summary>
    private static readonly JsonSerializerOptions ConditionJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Parses an alert type name as the tools send it ("downtime", "latencyThreshold", "errorRate",
    /// "schemaDrift"; case-insensitive) and checks the condition against that type.
    /// </summary>
    public static MonitorAlertType ParseAndValidate(string alertType, string conditionJson)
    {
        // Enum.TryParse also accepts numeric strings such as "99", which parse to a value even
        // when no member has it; IsDefined rejects those. Surrounding whitespace is trimmed, and a
        // null or blank name fails before parsing.
        if (string.IsNullOrWhiteSpace(alertType)
            || !Enum.TryParse<MonitorAlertType>(alertType.Trim(), true, out var type)
            || !Enum.IsDefined(type))
            throw new ValidationException(
                $"Invalid alert type '{alertType}'. Use 'downtime', 'latencyThreshold', 'errorRate' or 'schemaDrift'.",
                "INVALID_ALERT_TYPE");

        // Validation throws before the type is returned, so a caller only receives a type together
        // with a condition that passed.
        Validate(type, conditionJson, ConditionJsonOptions);
        return type;
    }

    /// <summary>
    /// The JSON options come from the caller, so how property names are matched depends on what is
    /// passed; ParseAndValidate passes the web defaults.
    /// </summary>
    public static void Validate(MonitorAlertType alertType, string conditionJson, JsonSerializerOptions jsonOptions)
    {
        try
        {
            switch (alertType)
            {
                case MonitorAlertType.Downtime:
                {
                    var cond = JsonSerializer.Deserialize<DowntimeCondition>(conditionJson, jsonOptions);
                    // Deserialize returns null for the JSON literal null, which is rejected just
                    // like a count below one: {"consecutiveFailures":0} fails and 1 passes.
                    if (cond == null || cond.ConsecutiveFailures < 1)
                        throw new ValidationException(
                            "ConsecutiveFailures must be >= 1.", "INVALID_CONDITION");
                    break;
                }
                case MonitorAlertType.LatencyThreshold:
                {
                    var cond = JsonSerializer.Deserialize<LatencyCondition>(conditionJson, jsonOptions);
                    if (cond == null || cond.ThresholdMs < 1 || cond.WindowChecks < 1)
                        throw new ValidationException(
                            "ThresholdMs and WindowChecks must be >= 1.", "INVALID_CONDITION");
                    break;
                }
                case MonitorAlertType.ErrorRate:
                {
                    var cond = JsonSerializer.Deserialize<ErrorRateCondition>(conditionJson, jsonOptions);
                    // ThresholdPercent must fall in the inclusive range 1 to 100: 0 and 101 fail,
                    // while 1 and 100 pass.
                    if (cond == null || cond.ThresholdPercent is < 1 or > 100 || cond.WindowChecks < 1)
                        throw new ValidationException(
                            "ThresholdPercent must be 1-100, WindowChecks >= 1.", "INVALID_CONDITION");
                    break;
                }
                case MonitorAlertType.SchemaDrift:
                {
                    var cond = JsonSerializer.Deserialize<SchemaDriftCondition>(conditionJson, jsonOptions);
                    // MinSeverity is compared exactly, so "Error" fails even though property names
                    // are matched case-insensitively.
                    if (cond == null || cond.MinSeverity is not ("error" or "warning" or "info"))
                        throw new ValidationException(
                            "MinSeverity must be 'error', 'warning', or 'info'.", "INVALID_CONDITION");
                    break;
                }
            }
        }
        catch (JsonException)
        {
            // Only JsonException is translated here; the ValidationExceptions thrown inside the
            // try are not JsonExceptions, so they pass through with their own codes.
            throw new ValidationException("Invalid condition JSON format.", "INVALID_CONDITION_JSON");
        }
    }
}
