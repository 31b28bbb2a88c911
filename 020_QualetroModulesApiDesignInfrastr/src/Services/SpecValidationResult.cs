/*
 * Pairs a validation report with the custom rules that were applied.
 */
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public record SpecValidationResult(ValidationReport Report, IReadOnlyList<IStyleGuideRule> CustomRules)
{
}
