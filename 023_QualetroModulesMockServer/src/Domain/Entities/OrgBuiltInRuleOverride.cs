using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.MockServer.Domain.Entities;

/// <summary>
/// Represents an organization-level enable/disable override for a built-in template rule.
/// Built-in rules are stored as constants (not in the database), but organizations
/// can override their enabled state = created/updated only when an override exists.
/// If no override record exists for a built-in rule, it defaults to the rule's IsEnabled value.
/// </summary>
public class OrgBuiltInRuleOverride : AuditableEntity, ITenantEntity
{
    /// <summary>
    /// The organization ID (for tenant isolation).
    /// </summary>
    public long OrganizationId { get; private set; }
    
    /// <summary>
    /// The organization defaults ID (FK to OrgMockServerDefaults).
    /// </summary>
    public long OrgDefaultsId { get; private set; }
    
    /// <summary>
    /// The matching condition type of the built-in rule being overridden.
    /// </summary>
    public MatchingConditionType ConditionType { get; private set; }
    
    /// <summary>
    /// The data type this built-in rule targets.
    /// </summary>
    public MatchingDataType DataType { get; private set; }
    
    /// <summary>
    /// The condition details of the built-in rule being overridden.
    /// Combined with ConditionType and DataType to identify the specific built-in rule.
    /// </summary>
    public string ConditionDetails { get; private set; } = null!;
    
    /// <summary>
    /// Whether this particular built-in rule is enabled for the organization.
    /// </summary>
    public bool IsEnabled { get; private set; }
    
    /// <summary>
    /// Navigation property - the organization defaults this override belongs to.
    /// </summary>
    public OrgMockServerDefaults OrgDefaults { get; private set; } = null!;
    
    /// <summary>
    /// Private so that instances come only from Create or from materialisation.
    /// </summary>
    private OrgBuiltInRuleOverride() 
    { 
    }
    
    /// <summary>
    /// Creates a new OrgBuiltInRuleOverride.
    /// </summary>
    public static OrgBuiltInRuleOverride Create(
        long orgDefaultsId,
        MatchingConditionType conditionType,
        MatchingDataType dataType,
        string conditionDetails,
        bool isEnabled)
    {
        // OrganizationId is not set here and keeps its default of zero, unlike
        // OrgSmartMockMatchingRule.Create, which takes it as a parameter.
        return new OrgBuiltInRuleOverride
        {
            OrgDefaultsId = orgDefaultsId,
            ConditionType = conditionType,
            DataType = dataType,
            ConditionDetails = conditionDetails,
            IsEnabled = isEnabled
        };
    }
    
    /// <summary>
    /// Updates the enabled state.
    /// </summary>
    public void SetEnabled(bool isEnabled)
    {
        // Only the enabled state can change. The condition type, data type and details that
        // identify the built-in rule stay fixed once created.
        IsEnabled = isEnabled;
    }
}
