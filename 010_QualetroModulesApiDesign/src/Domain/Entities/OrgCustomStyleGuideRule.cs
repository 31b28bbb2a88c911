/*
 * Defines a style-guide rule that an organization creates itself, with a category, severity,
 * target, condition type, an optional condition field and value, and an enabled flag. Create sets
 * every rule property except IsEnabled, so new rules start enabled. Update is a partial patch that
 * changes only the arguments that are not null. RuleId is derived from the entity's PublicId.
 */
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

public class OrgCustomStyleGuideRule : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public RuleCategory Category { get; private set; }
    /// <summary>
    /// Create always overwrites Severity and Target, so these initial values do not survive it.
    /// </summary>
    public RuleSeverity Severity { get; private set; } = RuleSeverity.Warning;
    public RuleTarget Target { get; private set; } = RuleTarget.Endpoint;
    public ConditionType ConditionType { get; private set; }
    public string? ConditionField { get; private set; }
    public string? ConditionValue { get; private set; }
    public bool IsEnabled { get; private set; } = true;

    /// <summary>
    /// Computed on every read rather than stored: "custom-" followed by the PublicId.
    /// </summary>
    public string RuleId => $"custom-{PublicId}";

    private OrgCustomStyleGuideRule() { }

    /// <summary>
    /// Unlike the other factories here, this one does no validation or trimming, so a blank name is
    /// accepted.
    /// </summary>
    public static OrgCustomStyleGuideRule Create(long organizationId, string name, string? description, RuleCategory category, RuleSeverity severity, RuleTarget target, ConditionType conditionType, string? conditionField, string? conditionValue) =>
            new OrgCustomStyleGuideRule
            {
                OrganizationId = organizationId,
                Name = name,
                Description = description,
                Category = category,
                Severity = severity,
                Target = target,
                ConditionType = conditionType,
                ConditionField = conditionField,
                ConditionValue = conditionValue
            };

    /// <summary>
    /// Null means "keep the current value", so Update can never set Description, ConditionField or
    /// ConditionValue back to null.
    /// </summary>
    public void Update(
        string? name = null,
        string? description = null,
        RuleCategory? category = null,
        RuleSeverity? severity = null,
        RuleTarget? target = null,
        ConditionType? conditionType = null,
        string? conditionField = null,
        string? conditionValue = null,
        bool? isEnabled = null)
    {
        // A new name replaces the old one as given, without trimming or a blank check.
        if (name is not null) Name = name;
        if (description is not null) Description = description;
        if (category.HasValue) Category = category.Value;
        if (severity.HasValue) Severity = severity.Value;
        if (target.HasValue) Target = target.Value;
        if (conditionType.HasValue) ConditionType = conditionType.Value;
        if (conditionField is not null) ConditionField = conditionField;
        if (conditionValue is not null) ConditionValue = conditionValue;
        if (isEnabled.HasValue) IsEnabled = isEnabled.Value;
    }
}
