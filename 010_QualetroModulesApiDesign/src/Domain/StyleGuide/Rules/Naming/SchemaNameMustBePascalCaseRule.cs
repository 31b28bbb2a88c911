/*
 * Reports one warning-level violation when a schema's name fails the PascalCase check; unlike the
 * other schema rules here, it never reads the schema's JSON.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Naming;

public class SchemaNameMustBePascalCaseRule : SchemaRule
{
    public override string Id => "schema-name-must-be-pascal-case";
    public override string Name => "Schema names must use PascalCase";
    public override string Description => "Schema names should use PascalCase naming convention (e.g., 'UserProfile').";
    public override RuleCategory Category => RuleCategory.Naming;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateSchema(Schema schema, ValidationContext context)
    {
        // Every schema is checked, including those with empty JSON text, since only the name is
        // used.
        if (!schema.Name.IsPascalCase())
        {
            yield return CreateViolation(schema, $"Schema name '{schema.Name}' should be PascalCase.");
        }
    }
}
