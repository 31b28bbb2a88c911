using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Project-level style guide configuration. Selectively overrides the org/system rule severity
/// and naming convention for specific rules within a single project.
/// </summary>
public class ProjectStyleGuideConfig : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }

    private readonly List<ProjectStyleGuideRuleOverride> _ruleOverrides = [];
    public IReadOnlyCollection<ProjectStyleGuideRuleOverride> RuleOverrides => _ruleOverrides.AsReadOnly();

    private ProjectStyleGuideConfig() { }

    public static ProjectStyleGuideConfig CreateDefault(long projectId) =>
        new()
        {
            ProjectId = projectId,
        };
}

/// <summary>
/// Project-level override for a specific style guide rule's severity or naming convention.
/// </summary>
public class ProjectStyleGuideRuleOverride : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectStyleGuideConfigId { get; private set; }
    public ProjectStyleGuideConfig ProjectStyleGuideConfig { get; private set; } = null!;

    public string RuleId { get; private set; } = null!;
    public RuleSeverity? Severity { get; private set; }
    public NamingConvention? NamingConvention { get; private set; }

    /// <summary>True when both Severity and NamingConvention are null (override has no effect).</summary>
    public bool IsEmpty => Severity is null && NamingConvention is null;

    private ProjectStyleGuideRuleOverride() { }

    public static ProjectStyleGuideRuleOverride Create(
        long projectStyleGuideConfigId,
        string ruleId,
        RuleSeverity? severity = null,
        NamingConvention? namingConvention = null) =>
        new()
        {
            ProjectStyleGuideConfigId = projectStyleGuideConfigId,
            RuleId = ruleId,
            Severity = severity,
            NamingConvention = namingConvention,
        };

    public void UpdateSeverity(RuleSeverity? severity) => Severity = severity;

    public void UpdateNamingConvention(NamingConvention? namingConvention) =>
        NamingConvention = namingConvention;
}
