/*
 * Wraps a list of violations and counts them by severity, recomputing each count on every access;
 * HasErrors is true once any violation has Error severity.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

public record ValidationReport(IReadOnlyList<Violation> Violations)
{
    public int ErrorCount => Violations.Count(v => v.Severity == RuleSeverity.Error);
    public int WarningCount => Violations.Count(v => v.Severity == RuleSeverity.Warning);
    public int InfoCount => Violations.Count(v => v.Severity == RuleSeverity.Info);
    public bool HasErrors => ErrorCount > 0;
}
