/*
 * Checks API endpoints, schemas or a whole specification against one organization-defined rule and
 * reports each item that fails it. Validate chooses a walker from the definition's target. Each
 * walker reads the configured field from every item, tests it with the configured condition and
 * yields a Violation on failure, with a message that depends on the condition type. The walkers
 * use yield, so nothing is evaluated until the caller enumerates the result.
 */
using System.Text.RegularExpressions;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

/// <summary>
/// Executes the declarative custom rules an organization defines as data (v.1.10.0 § UC-STYLE-VALIDATION-01
/// A3, Key_Terms_And_Glossary "Style Guide"). These rules have no code of their own, so they evaluate a
/// named field against a small condition grammar; a malformed regex is treated as non-failing so one bad
/// rule cannot break inference or validation.
/// </summary>
public class DynamicCustomRule : IStyleGuideRule
{
    /// <summary>
    /// The rule's only state: every property, field lookup, condition and message reads from this
    /// definition.
    /// </summary>
    private readonly OrgCustomStyleGuideRule _definition;

    public DynamicCustomRule(OrgCustomStyleGuideRule definition)
    {
        _definition = definition;
    }

    /// <inheritdoc />
    public string Id => _definition.RuleId;

    /// <inheritdoc />
    public string Name => _definition.Name;

    /// <inheritdoc />
    public string Description => _definition.Description ?? string.Empty;

    /// <inheritdoc />
    public RuleCategory Category => _definition.Category;

    /// <inheritdoc />
    public RuleSeverity DefaultSeverity => _definition.Severity;

    /// <inheritdoc />
    public RuleTarget Target => _definition.Target;

    /// <inheritdoc />
    public System.Collections.Generic.IReadOnlyList<string> ApplicableVersions => ["v3.0", "v3.1"];

    /// <inheritdoc />
    public System.Collections.Generic.IEnumerable<Violation> Validate(ValidationContext context)
    {
        // A target outside these three produces no violations at all.
        return Target switch
        {
            RuleTarget.Endpoint => ValidateEndpoints(context),
            RuleTarget.Schema => ValidateSchemas(context),
            RuleTarget.Specification => ValidateSpecification(context),
            _ => System.Array.Empty<Violation>(),
        };
    }

    private System.Collections.Generic.IEnumerable<Violation> ValidateEndpoints(ValidationContext context)
    {
        foreach (var endpoint in context.Endpoints)
        {
            // An unrecognised field name gives null, so an Exists condition fails for every
            // endpoint.
            var value = GetEndpointFieldValue(endpoint);
            if (!EvaluateCondition(value))
            {
                // The location reads like "GET /users/{id}", with the method upper-cased.
                yield return new Violation(
                    Id,
                    DefaultSeverity,
                    BuildMessage(value),
                    $"{endpoint.Method.ToString().ToUpperInvariant()} {endpoint.Path}",
                    endpoint.PublicId);
            }
        }
    }

    private System.Collections.Generic.IEnumerable<Violation> ValidateSchemas(ValidationContext context)
    {
        foreach (var schema in context.Schemas)
        {
            var value = GetSchemaFieldValue(schema);
            if (!EvaluateCondition(value))
            {
                yield return new Violation(
                    Id,
                    DefaultSeverity,
                    BuildMessage(value),
                    $"Schema: {schema.Name}",
                    schema.PublicId);
            }
        }
    }

    /// <summary>
    /// Only one item is checked here, so this yields at most one violation.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Violation> ValidateSpecification(ValidationContext context)
    {
        var value = GetSpecificationFieldValue(context.Specification);
        if (!EvaluateCondition(value))
        {
            yield return new Violation(
                Id,
                DefaultSeverity,
                BuildMessage(value),
                $"Specification: {context.Specification.Name}",
                context.Specification.PublicId);
        }
    }

    private string? GetEndpointFieldValue(Endpoint endpoint)
    {
        // The field name is matched without regard to case, so "OperationId" selects operationid.
        // The method value is lower-cased, for example "get", so an Equals condition must use
        // lower case.
        return _definition.ConditionField.ToLowerInvariant() switch
        {
            "path" => endpoint.Path,
            "summary" => endpoint.Summary,
            "description" => endpoint.Description,
            "operationid" => endpoint.OperationId,
            "method" => endpoint.Method.ToString().ToLowerInvariant(),
            _ => null,
        };
    }

    private string? GetSchemaFieldValue(Schema schema)
    {
        return _definition.ConditionField.ToLowerInvariant() switch
        {
            "name" => schema.Name,
            "description" => schema.Description,
            "properties" => JoinPropertyNames(schema),
            _ => null,
        };
    }

    private static string? JoinPropertyNames(Schema schema)
    {
        var names = SchemaPropertyExtractor.GetTopLevelPropertyNames(schema.JsonSchema);
        // Property names are joined with single spaces, for example "id name email", so Contains
        // or Regex can test the whole set. A schema with no properties gives null rather than an
        // empty string.
        return names.Count == 0 ? null : string.Join(' ', names);
    }

    private string? GetSpecificationFieldValue(ApiSpecification spec)
    {
        return _definition.ConditionField.ToLowerInvariant() switch
        {
            "name" => spec.Name,
            "version" => spec.Version,
            "description" => spec.Description,
            "serverurl" => spec.ServerUrl,
            "contactemail" => spec.ContactEmail,
            "licenseidentifier" => spec.LicenseIdentifier,
            _ => null,
        };
    }

    private bool EvaluateCondition(string? value)
    {
        // True means the item passes, and an unrecognised condition type always passes. Contains
        // treats a null value as empty and ignores case; with an empty ConditionValue it passes
        // any value. Equals is ordinal and case-sensitive, and a null value equals only a null
        // ConditionValue.
        return _definition.ConditionType switch
        {
            ConditionType.Exists => !string.IsNullOrEmpty(value),
            ConditionType.Contains => (value ?? string.Empty).Contains(_definition.ConditionValue ?? string.Empty, StringComparison.OrdinalIgnoreCase),
            ConditionType.Equals => string.Equals(value, _definition.ConditionValue, StringComparison.Ordinal),
            ConditionType.Regex => EvaluateRegex(value),
            _ => true,
        };
    }

    private bool EvaluateRegex(string? value)
    {
        // A rule with no pattern passes every value.
        if (string.IsNullOrEmpty(_definition.ConditionValue))
        {
            return true;
        }

        try
        {
            // A null value is tested as an empty string. The one-second limit bounds each match;
            // only RegexParseException is caught below, so a match timeout leaves this method as
            // an exception.
            return Regex.IsMatch(value ?? string.Empty, _definition.ConditionValue, RegexOptions.None, TimeSpan.FromSeconds(1));
        }
        catch (RegexParseException)
        {
            return true;
        }
    }

    /// <summary>
    /// Only the Equals message shows the value actually found, with "(empty)" standing in for null.
    /// </summary>
    private string BuildMessage(string? actualValue)
    {
        var fieldName = _definition.ConditionField;
        return _definition.ConditionType switch
        {
            ConditionType.Exists => $"Field '{fieldName}' must have a value (custom rule: {_definition.Name})",
            ConditionType.Contains => $"Field '{fieldName}' must contain '{_definition.ConditionValue}' (custom rule: {_definition.Name})",
            ConditionType.Equals => $"Field '{fieldName}' must equal '{_definition.ConditionValue}', got '{actualValue ?? "(empty)"}' (custom rule: {_definition.Name})",
            ConditionType.Regex => $"Field '{fieldName}' must match pattern '{_definition.ConditionValue}' (custom rule: {_definition.Name})",
            _ => $"Custom rule '{_definition.Name}' violated",
        };
    }
}
