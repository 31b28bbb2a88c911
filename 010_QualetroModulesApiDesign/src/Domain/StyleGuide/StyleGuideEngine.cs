/*
 * Runs a set of rules over one validation context and gathers their findings into a report. For
 * each rule the context resolves an effective severity: rules resolved to Off are skipped, and
 * every violation a rule returns is rewritten to that severity. A rule that throws contributes
 * nothing, and the remaining rules still run.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

public class StyleGuideEngine
{
    private readonly IReadOnlyList<IStyleGuideRule> _rules;

    public StyleGuideEngine(IEnumerable<IStyleGuideRule> rules) =>
        _rules = rules.ToList().AsReadOnly();

    public ValidationReport Validate(ValidationContext context)
    {
        var violations = new List<Violation>();

        foreach (var rule in _rules)
        {
            var effectiveSeverity = context.GetEffectiveSeverity(rule.Id, rule.DefaultSeverity);
            if (effectiveSeverity == RuleSeverity.Off) continue;

            try
            {
                // ToList forces the deferred rule inside the try, so a failure partway through
                // drops all of that rule's findings rather than leaving some behind.
                var ruleViolations = rule.Validate(context)
                    .Select(v => v with { Severity = effectiveSeverity })
                    .ToList();
                violations.AddRange(ruleViolations);
            }
            catch
            {
                // Fail-safe: skip rule on crash
            }
        }

        return new ValidationReport(violations);
    }
}
