using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Domain.Models;

/// <summary>
/// A smart-mock matching rule as the engine uses it: a field-name condition mapped to a faker
/// type. Built-in catalogue rules, org rules and server rules all convert to this shape, without
/// their ids or built-in flag.
/// </summary>
public sealed record SmartMockMatchingRule
{
    public SmartMockMatchingRule(
        MatchingDataType dataType,
        MatchingConditionType conditionType,
        string conditionDetails,
        bool caseSensitive,
        string fakerType,
        MatchingRuleCategory category,
        string? remark,
        bool isEnabled,
        int sortOrder)
    {
        DataType = dataType;
        ConditionType = conditionType;
        ConditionDetails = conditionDetails;
        CaseSensitive = caseSensitive;
        FakerType = fakerType;
        Category = category;
        Remark = remark;
        IsEnabled = isEnabled;
        SortOrder = sortOrder;
    }

    public MatchingDataType DataType { get; }
    public MatchingConditionType ConditionType { get; }
    /// <summary>
    /// The field name, glob pattern or regex, read according to ConditionType.
    /// </summary>
    public string ConditionDetails { get; }
    public bool CaseSensitive { get; }
    /// <summary>
    /// The faker type to generate, such as "email" or "uuid".
    /// </summary>
    public string FakerType { get; }
    public MatchingRuleCategory Category { get; }
    public string? Remark { get; }
    public bool IsEnabled { get; }
    /// <summary>
    /// Lower values win when several rules match the same field.
    /// </summary>
    public int SortOrder { get; }
}
