/*
 * Decides whether a step runs from a JSON condition of the form {"if": expr, "then": action,
 * "else": action}. {{prevStatus}} and other {{name}} runtime variables are substituted into the
 * expression, which is then split on one comparison operator. Both sides are compared as decimals
 * when both parse, otherwise by ordinal string equality. An empty input, a missing or blank "if",
 * an unparsable expression or any exception all lead to running the step.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Evaluates conditional execution conditions.
/// Supports: {{variable}} == value, &gt;, &lt;, &gt;=, &lt;=, !=
/// Unresolved variables or syntax errors default to execute (fail-safe).
/// </summary>
public partial class ScenarioConditionEvaluator : IScenarioConditionEvaluator
{
    /// <summary>
    /// The lazy left group splits on the first operator, and listing two-character operators first
    /// makes "&gt;=" match whole rather than as "&gt;" with "=..." on the right.
    /// </summary>
    [GeneratedRegex(@"^(.+?)\s*(==|!=|>=|<=|>|<)\s*(.+)$", RegexOptions.Compiled)]
    private static partial Regex ComparisonPattern();

    [GeneratedRegex(@"\{\{([a-zA-Z_][a-zA-Z0-9_.]*)\}\}", RegexOptions.Compiled)]
    private static partial Regex VariablePattern();

    /// <summary>
    /// Evaluates a condition JSON object. Returns (shouldExecute, reason).
    /// </summary>
    public (bool RunStep, string? SkipReason) Evaluate(
        string? conditionJson,
        Dictionary<string, string> runtimeVariables,
        int? previousStatusCode)
    {
        if (string.IsNullOrWhiteSpace(conditionJson))
            return (true, null);

        try
        {
            using var doc = JsonDocument.Parse(conditionJson);
            var root = doc.RootElement;

            if (!root.TryGetProperty("if", out var ifElement))
                return (true, null); // No "if" clause = unconditional

            var expression = ifElement.GetString();
            if (string.IsNullOrWhiteSpace(expression))
                return (true, null);

            var resolvedExpression = expression;
            // Without a previous status the placeholder is left in place for the general variable
            // pass below.
            if (previousStatusCode.HasValue)
                resolvedExpression = resolvedExpression.Replace("{{prevStatus}}", previousStatusCode.Value.ToString());

            resolvedExpression = VariablePattern().Replace(resolvedExpression, match =>
            {
                var varName = match.Groups[1].Value;
                // Unknown variables stay as literal text, so "{{x}} == 5" compares "{{x}}" with
                // "5" as strings, is false, and under the default else the step is skipped.
                return runtimeVariables.TryGetValue(varName, out var value) ? value : match.Value;
            });

            var conditionMet = EvaluateExpression(resolvedExpression);

            // Defaults: met runs the step, not met skips it. Any "then" other than "skip" runs,
            // and any "else" other than "execute" skips.
            var thenAction = "execute";
            var elseAction = "skip";
            if (root.TryGetProperty("then", out var thenEl))
                thenAction = thenEl.GetString() ?? "execute";
            if (root.TryGetProperty("else", out var elseEl))
                elseAction = elseEl.GetString() ?? "skip";

            if (conditionMet)
            {
                if (string.Equals(thenAction, "skip", StringComparison.OrdinalIgnoreCase))
                    return (false, $"Condition met (skip): {expression}");
                return (true, null);
            }
            else
            {
                if (string.Equals(elseAction, "execute", StringComparison.OrdinalIgnoreCase))
                    return (true, null);
                return (false, $"Condition not met: {expression}");
            }
        }
        catch
        {
            // Also catches a non-string "if" or "then" value, for which GetString throws, so such
            // conditions run the step.
            return (true, null);
        }
    }

    private static bool EvaluateExpression(string expression)
    {
        expression = expression.Trim();
        var match = ComparisonPattern().Match(expression);
        if (!match.Success)
            return true; // Can't parse = execute

        var left = match.Groups[1].Value.Trim();
        var op = match.Groups[2].Value.Trim();
        var right = match.Groups[3].Value.Trim();

        left = StripQuotes(left);
        right = StripQuotes(right);

        // Example: "200 >= 199" parses both sides and returns true; "'200' == 200" also compares
        // numerically after quote stripping.
        if (decimal.TryParse(left, out var leftNum) && decimal.TryParse(right, out var rightNum))
        {
            return op switch
            {
                "==" => leftNum == rightNum,
                "!=" => leftNum != rightNum,
                ">" => leftNum > rightNum,
                "<" => leftNum < rightNum,
                ">=" => leftNum >= rightNum,
                "<=" => leftNum <= rightNum,
                _ => true
            };
        }

        // Ordering operators on non-numeric text are not evaluated and return true, so "abc > x"
        // runs the step.
        return op switch
        {
            "==" => string.Equals(left, right, StringComparison.Ordinal),
            "!=" => !string.Equals(left, right, StringComparison.Ordinal),
            _ => true
        };
    }

    /// <summary>
    /// Removes only one matching outer pair of double or single quotes; mismatched quotes are kept
    /// as part of the value.
    /// </summary>
    private static string StripQuotes(string value)
    {
        if (value.Length >= 2)
        {
            if ((value.StartsWith('"') && value.EndsWith('"')) || (value.StartsWith('\'') && value.EndsWith('\'')))
                return value[1..^1];
        }
        return value;
    }
}
