using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Organization-level style guide configuration. Allows tenants to enable/disable
/// rule checking entirely or to adjust the severity and naming convention per rule.
/// </summary>
public class OrgStyleGuideConfig : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }

    /// <summary>When false, the style guide is completely disabled for this tenant.</summary>
    public bool IsEnabled { get; private set; } = true;

    /// <summary>
    /// When true, publishing a version that has style guide ERROR violations will be blocked
    /// unless the violation is overridden in the UI.
    /// </summary>
    public bool EnforceOnPublish { get; private set; }

    /// <summary>
    /// Overrides are exposed read-only; this class offers no method to add or remove them.
    /// </summary>
    private readonly List<OrgStyleGuideRuleOverride> _ruleOverrides = [];
    public IReadOnlyCollection<OrgStyleGuideRuleOverride> RuleOverrides => _ruleOverrides.AsReadOnly();

    private OrgStyleGuideConfig() { }

    /// <summary>
    /// New configs start enabled with publish enforcement off.
    /// </summary>
    public static OrgStyleGuideConfig CreateDefault(long organizationId) =>
        new()
        {
            OrganizationId = organizationId,
        };

    /// <summary>
    /// Null arguments leave the matching flag unchanged, so callers can update one flag alone.
    /// </summary>
    public void Update(bool? isEnabled, bool? enforceOnPublish)
    {
        if (isEnabled.HasValue) IsEnabled = isEnabled.Value;
        if (enforceOnPublish.HasValue) EnforceOnPublish = enforceOnPublish.Value;
    }
}

/// <summary>
/// Organization-level override for a specific style guide rule's severity or naming convention.
/// </summary>
public class OrgStyleGuideRuleOverride : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long OrgStyleGuideConfigId { get; private set; }
    public OrgStyleGuideConfig OrgStyleGuideConfig { get; private set; } = null!;

    /// <summary>
    /// RuleId is stored without trimming or blank checks.
    /// </summary>
    public string RuleId { get; private set; } = null!;
    public RuleSeverity? Severity { get; private set; }
    public NamingConvention? NamingConvention { get; private set; }

    /// <summary>True when both Severity and NamingConvention are null (override has no effect).</summary>
    public bool IsEmpty => Severity is null && NamingConvention is null;

    private OrgStyleGuideRuleOverride() { }

    /// <summary>
    /// OrganizationId is not set by this factory.
    /// </summary>
    public static OrgStyleGuideRuleOverride Create(
        long orgStyleGuideConfigId,
        string ruleId,
        RuleSeverity? severity = null,
        NamingConvention? namingConvention = null) =>
        new()
        {
            OrgStyleGuideConfigId = orgStyleGuideConfigId,
            RuleId = ruleId,
            Severity = severity,
            NamingConvention = namingConvention,
        };

    /// <summary>
    /// Setting both Severity and NamingConvention to null makes IsEmpty true while the row still
    /// exists.
    /// </summary>
    public void UpdateSeverity(RuleSeverity? severity) => Severity = severity;

    public void UpdateNamingConvention(NamingConvention? namingConvention) =>
        NamingConvention = namingConvention;
}
