/*
 * Stores one smart-mock matching rule attached to a mock server, which maps a data type and
 * condition to a faker type. Create builds a rule from explicit values, CreateFromTemplate copies
 * a SmartMockMatchingRule and marks the copy built-in, and ToModel turns the entity back into that
 * model. Update rewrites the matching fields, while Enable, Disable and Delete change state
 * separately.
 */
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Domain.Models;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.MockServer.Domain.Entities;

public class SmartMockMatchingRuleEntity : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long MockServerId { get; private set; }
    public MatchingDataType DataType { get; private set; }
    public MatchingConditionType ConditionType { get; private set; }
    public string ConditionDetails { get; private set; } = null!;
    public bool CaseSensitive { get; private set; }
    public string FakerType { get; private set; } = null!;
    public MatchingRuleCategory Category { get; private set; }
    public string? Remark { get; private set; }
    public bool IsBuiltIn { get; private set; }
    public bool IsEnabled { get; private set; }
    public int SortOrder { get; private set; }
    
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }
    
    public MockServer MockServer { get; private set; } = null!;

    private SmartMockMatchingRuleEntity() { }

    /// <summary>
    /// When omitted, isEnabled defaults to true and sortOrder to 100. OrganizationId is not
    /// assigned here.
    /// </summary>
    public static SmartMockMatchingRuleEntity Create(
        long mockServerId,
        MatchingDataType dataType,
        MatchingConditionType conditionType,
        string conditionDetails,
        bool caseSensitive,
        string fakerType,
        MatchingRuleCategory category,
        string? remark,
        bool isBuiltIn,
        bool isEnabled = true,
        int sortOrder = 100)
    {
        return new SmartMockMatchingRuleEntity
        {
            MockServerId = mockServerId,
            DataType = dataType,
            ConditionType = conditionType,
            ConditionDetails = conditionDetails,
            CaseSensitive = caseSensitive,
            FakerType = fakerType,
            Category = category,
            Remark = remark,
            IsBuiltIn = isBuiltIn,
            IsEnabled = isEnabled,
            SortOrder = sortOrder
        };
    }
    
    /// <summary>
    /// Copies every template field and sets IsBuiltIn to true whatever the template holds.
    /// MockServerId is not assigned here and stays 0 on the returned object.
    /// </summary>
    public static SmartMockMatchingRuleEntity CreateFromTemplate(SmartMockMatchingRule template)
    {
        return new SmartMockMatchingRuleEntity
        {
            DataType = template.DataType,
            ConditionType = template.ConditionType,
            ConditionDetails = template.ConditionDetails,
            CaseSensitive = template.CaseSensitive,
            FakerType = template.FakerType,
            Category = template.Category,
            Remark = template.Remark,
            IsBuiltIn = true,
            IsEnabled = template.IsEnabled,
            SortOrder = template.SortOrder
        };
    }

    /// <summary>
    /// Passes nine values by position, so their order must match the SmartMockMatchingRule
    /// constructor. IsBuiltIn, the ids and the delete fields are not carried over, so the model
    /// alone cannot tell a built-in rule from a custom one.
    /// </summary>
    public SmartMockMatchingRule ToModel() => new(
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
    /// Leaves IsBuiltIn and IsEnabled unchanged, so an edited built-in copy stays flagged as
    /// built-in, and enablement changes only through Enable and Disable.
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
        DataType = dataType;
        ConditionType = conditionType;
        ConditionDetails = conditionDetails;
        CaseSensitive = caseSensitive;
        FakerType = fakerType;
        Category = category;
        Remark = remark;
        SortOrder = sortOrder;
    }

    public void Enable() => IsEnabled = true;
    public void Disable() => IsEnabled = false;
    
    /// <summary>
    /// Soft delete: the rule remains, IsDeleted marks it and DeletedAt takes the current UTC time;
    /// a repeated call overwrites DeletedAt and DeletedBy.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
