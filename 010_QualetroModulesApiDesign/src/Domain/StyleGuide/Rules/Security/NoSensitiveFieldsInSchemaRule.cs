/*
 * Flags top-level schema properties whose names look like sensitive data. Each name from the
 * property extractor is reduced to lowercase letters and digits. It is then tested for any of the
 * listed terms as a substring, yielding one violation per matching property.
 */
using System.Linq;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Security;

public class NoSensitiveFieldsInSchemaRule : SchemaRule
{
    public override string Id => "no-sensitive-fields-in-schema";
    public override string Name => "Schemas should not expose sensitive fields";
    public override string Description => "Schema property names that look like sensitive data (passwords, secrets, tokens, API keys, credit cards, SSN, tax IDs) should not be exposed in an API schema.";
    public override RuleCategory Category => RuleCategory.Security;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    /// <summary>
    /// Terms are written without separators because names are normalized first, so "api_key",
    /// "apiKey" and "API-Key" all become "apikey".
    /// </summary>
    private static readonly string[] SensitiveTerms = ["password", "secret", "token", "apikey", "creditcard", "ssn", "taxid"];

    protected override IEnumerable<Violation> ValidateSchema(Schema schema, ValidationContext context)
    {
        foreach (var propertyName in SchemaPropertyExtractor.GetTopLevelPropertyNames(schema.JsonSchema))
        {
            var normalized = Normalize(propertyName);
            // Substring matching also catches wider names such as "accessTokenUrl" or
            // "passwordHint".
            if (SensitiveTerms.Any(term => normalized.Contains(term)))
            {
                yield return CreateViolation(schema,
                    $"Property '{propertyName}' in schema '{schema.Name}' looks like a sensitive field " +
                    $"and should not be exposed in an API schema.");
            }
        }
    }

    private static string Normalize(string name)
    {
        // Drops every character that is not a letter or digit, then lowercases, e.g.
        // "Credit-Card_No" becomes "creditcardno".
        return new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }
}
