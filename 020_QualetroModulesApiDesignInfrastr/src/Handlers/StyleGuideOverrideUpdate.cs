using System.Linq;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Input to the two-axis upsert. Each axis uses a "touched" flag so that callers can distinguish "leave as-is"
/// from "reset to default" (null).
/// </summary>
internal readonly record struct StyleGuideOverrideUpdate(
    bool SeverityTouched,
    RuleSeverity? Severity,
    bool ConventionTouched,
    NamingConvention? Convention)
{
    /// <summary>
    /// Parses the raw wire-format values that arrive through the endpoint.
    /// Throws <see cref="ValidationException"/> when no axis is supplied or a supplied value is unrecognized.
    /// </summary>
    public static StyleGuideOverrideUpdate Parse(IStyleGuideRule rule, string? severityWire, string? conventionWire)
    {
        // Whitespace-only values count as absent, so "  " for both axes fails the check below
        // rather than resetting anything.
        var severityTouched = !string.IsNullOrWhiteSpace(severityWire);
        var conventionTouched = !string.IsNullOrWhiteSpace(conventionWire);

        if (!severityTouched && !conventionTouched)
        {
            throw new ValidationException(
                "At least one of 'severity' or 'namingConvention' must be provided.",
                "INVALID_RULE_OVERRIDE_UPDATE");
        }

        RuleSeverity? parsedSeverity = null;
        if (severityTouched)
        {
            // Parsing ignores case, so "Warning" and "warning" give the same severity.
            if (!Enum.TryParse<RuleSeverity>(severityWire, ignoreCase: true, out var parsed))
            {
                throw new ValidationException(
                    $"Invalid severity '{severityWire}'. Valid values: off, info, warning, error.",
                    "INVALID_SEVERITY");
            }
            parsedSeverity = parsed;
        }

        NamingConvention? parsedConvention = null;
        // "default" in any case, with surrounding spaces, marks the axis as touched but leaves the
        // convention null, meaning a reset; it skips the rule support check.
        if (conventionTouched && !string.Equals(conventionWire!.Trim(), "default", StringComparison.OrdinalIgnoreCase))
        {
            if (rule is not ISupportsNamingConvention supports)
            {
                throw new ValidationException(
                    $"Style guide rule '{rule.Id}' does not support a naming convention.",
                    "RULE_DOES_NOT_SUPPORT_CONVENTION");
            }

            // The list of valid values is built before parsing so the error message can include
            // "default" next to the real conventions.
            var validValues = string.Join(", ", NamingConventionExtensions.AllWireValues.Append("default"));
            if (!NamingConventionExtensions.TryParseWire(conventionWire, out var parsed))
            {
                throw new ValidationException(
                    $"Invalid naming convention '{conventionWire}'. Valid values: {validValues}.",
                    "INVALID_NAMING_CONVENTION");
            }

            // A convention can be valid in general and still be rejected when this rule does not
            // list it.
            if (!supports.SupportedConventions.Contains(parsed))
            {
                throw new ValidationException(
                    $"Style guide rule '{rule.Id}' does not support naming convention '{conventionWire}'.",
                    "RULE_DOES_NOT_SUPPORT_CONVENTION");
            }

            parsedConvention = parsed;
        }

        // The touched flags keep "reset" (touched, null) apart from "leave as-is" (untouched,
        // null).
        return new StyleGuideOverrideUpdate(severityTouched, parsedSeverity, conventionTouched, parsedConvention);
    }

    /// <summary>
    /// True when there is no row to manage and no meaningful change being requested — i.e. the caller is
    /// explicitly asking to reset an axis on a workspace that has no override row for this rule.
    /// </summary>
    public bool IsNoOpForMissingRow => Severity is null && Convention is null;
}
