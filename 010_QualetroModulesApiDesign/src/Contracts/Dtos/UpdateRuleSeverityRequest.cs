/*
 * Records for updating one rule's severity or naming convention, or many rules' severities at
 * once.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record UpdateRuleSeverityRequest(
    string? Severity = null,
    string? NamingConvention = null
);

public record BulkUpdateRuleSeveritiesRequest(
    IReadOnlyList<RuleSeverityUpdate> Rules
);

public record RuleSeverityUpdate(
    string RuleId,
    string Severity
);
