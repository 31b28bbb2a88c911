using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Domain.Models;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.MockServer.Domain.Entities;

/// <summary>
/// Represents a completely custom organization-level matching rule.
/// These rules are not based on built-in templates and are only accessible to the organization (or sub-organizations).
/// </summary>
public class OrgSmartMockMatchingRule : AuditableEntity, ISoftDeletable, ITenantEntity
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
    /// The data type this rule matches against (e.g., Path, Query, Body, Header, Variable).
    /// </summary>
    public MatchingDataType DataType { get; private set; }
    
    /// <summary>
    /// How the condition is evaluated (e.g., Equal, Contains, Regex).
    /// </summary>
    public MatchingConditionType ConditionType { get; private set; }
    
    /// <summary>
    /// The condition details, usually a JSON object specific to the condition type and data type.
    /// </summary>
    public string ConditionDetails { get; private set; } = null!;
    
    /// <summary>
    /// Whether matching is case-sensitive.
    /// </summary>
    public bool CaseSensitive { get; private set; }
    
    /// <summary>
    /// The mock fake type to use (e.g., "person.firstName").
    /// </summary>
    public string FakerType { get; private set; } = null!;
    
    /// <summary>
    /// The functional category of the matching rule.
    /// </summary>
    public MatchingRuleCategory Category { get; private set; }
    
    /// <summary>
    /// Freetext remark explaining the purpose of this rule.
    /// </summary>
    public string? Remark { get; private set; }
    
    /// <summary>
    /// Whether this rule is currently enabled.
    /// </summary>
    public bool IsEnabled { get; private set; }
    
    /// <summary>
    /// Sort order for rule execution.
    /// </summary>
    public int SortOrder { get; private set; }
    
    /// <summary>
    /// Soft delete flag.
    /// </summary>
    public bool IsDeleted { get; private set; }
    
    /// <summary>
    /// Timestamp when the rule was soft-deleted.
    /// </summary>
    public DateTime? DeletedAt { get; private set; }
    
    /// <summary>
    /// User ID who soft-deleted the rule.
    /// </summary>
    public long? DeletedBy { get; private set; }
    
    /// <summary>
    /// Navigation property - the organization defaults this rule belongs to.
    /// </summary>
    public OrgMockServerDefaults OrgDefaults { get; private set; } = null!;
    
    /// <summary>
    /// Private so that instances come only from Create or from materialisation.
    /// </summary>
    private OrgSmartMockMatchingRule() 
    { 
    }
    
    /// <summary>
    /// Creates a new OrgSmartMockMatchingRule.
    /// </summary>
    public static OrgSmartMockMatchingRule Create(
        long organizationId,
        long orgDefaultsId,
        MatchingDataType dataType,
        MatchingConditionType conditionType,
        string conditionDetails,
        bool caseSensitive,
        string fakerType,
        MatchingRuleCategory category,
        string? remark,
        bool isEnabled = true,
        int sortOrder = 100)
    {
        // A new rule is enabled with sort order 100 unless the caller says otherwise.
        return new OrgSmartMockMatchingRule
        {
            OrganizationId = organizationId,
            OrgDefaultsId = orgDefaultsId,
            DataType = dataType,
            ConditionType = conditionType,
            ConditionDetails = conditionDetails,
            CaseSensitive = caseSensitive,
            FakerType = fakerType,
            Category = category,
            Remark = remark,
            IsEnabled = isEnabled,
            SortOrder = sortOrder
        };
    }
    
    /// <summary>
    /// Converts entity to domain model.
    /// </summary>
    public SmartMockMatchingRule ToModel()
    => new(
            DataType,
            ConditionType,
            ConditionDetails,
            CaseSensitive,
            FakerType,
            Category,
            Remark,
            IsEnabled,
            SortOrder);
    
    /// <summary>
    /// Updates the rule properties.
    /// </summary>
    public void Update(
        MatchingDataType dataType,
        MatchingConditionType conditionType,
        string conditionDetails,
        bool caseSensitive,
        string fakerType,
        MatchingRuleCategory category,
        string? remark,
        int sortOrder)
    {
        // IsEnabled is not part of an update. Use Enable or Disable to change it.
        DataType = dataType;
        ConditionType = conditionType;
        ConditionDetails = conditionDetails;
        CaseSensitive = caseSensitive;
        FakerType = fakerType;
        Category = category;
        Remark = remark;
        SortOrder = sortOrder;
    }
    
    /// <summary>
    /// Enables this rule.
    /// </summary>
    public void Enable() => IsEnabled = true;
    
    /// <summary>
    /// Disables this rule.
    /// </summary>
    public void Disable() => IsEnabled = false;
    
    /// <summary>
    /// Soft deletes this rule.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        // Soft delete. The rule stays stored with the flag, the UTC time and the optional user id.
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
