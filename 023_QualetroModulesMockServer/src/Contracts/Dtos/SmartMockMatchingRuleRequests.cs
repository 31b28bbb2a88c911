/*
 * Request bodies for editing a smart-mock matching rule, switching it on or off, and testing
 * matching for one field.
 */
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// Sends every editable value of a rule at once; ConditionDetails and Remark are the only optional
/// ones.
/// </summary>
public record UpdateSmartMockMatchingRuleRequest(
    MatchingDataType DataType,
    MatchingConditionType ConditionType,
    string? ConditionDetails,
    bool CaseSensitive,
    string FakerType,
    MatchingRuleCategory Category,
    string? Remark,
    int SortOrder);

public record ToggleSmartMockMatchingRuleRequest(
    bool IsEnabled);

/// <summary>
/// Has the same field inputs as TestSmartMockMatchingQuery, which also carries the organization and
/// mock server ids.
/// </summary>
public record TestSmartMockMatchingRequest(
    string FieldName,
    string SchemaType,
    string? SchemaFormat);
