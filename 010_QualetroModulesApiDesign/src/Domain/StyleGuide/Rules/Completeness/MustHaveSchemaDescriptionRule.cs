/*
 * Raises an Info-level violation for each schema whose description is null, empty or
 * whitespace-only.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Completeness;

public class MustHaveSchemaDescriptionRule : SchemaRule
{
    public override string Id => "must-have-schema-description";
    public override string Name => "Schemas must have a description";
    public override string Description => "Each schema should have a description explaining what data it represents.";
    public override RuleCategory Category => RuleCategory.Completeness;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Info;

    protected override IEnumerable<Violation> ValidateSchema(Schema schema, ValidationContext context)
    {
        if (string.IsNullOrWhiteSpace(schema.Description))
        {
            // The schema itself is passed as the location, and its name goes into the message,
            // e.g. "Schema 'User' is missing a description."
            yield return CreateViolation(schema, $"Schema '{schema.Name}' is missing a description.");
        }
    }
}
