/*
 * Base for rules that inspect each schema in the validation context. Validate passes every schema
 * to the subclass's ValidateSchema and concatenates the findings. CreateViolation uses the
 * schema's name as the location and records the schema's public id.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

public abstract class SchemaRule : IStyleGuideRule
{
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract RuleCategory Category { get; }
    public abstract RuleSeverity DefaultSeverity { get; }
    public RuleTarget Target => RuleTarget.Schema;

    /// <summary>Override to restrict this rule to specific OpenAPI version strings. Defaults to v3.0 and v3.1.</summary>
    public virtual IReadOnlyList<string> ApplicableVersions => ["v3.0", "v3.1"];

    public IEnumerable<Violation> Validate(ValidationContext context) =>
        context.Schemas.SelectMany(s => ValidateSchema(s, context));

    protected abstract IEnumerable<Violation> ValidateSchema(
        Schema schema,
        ValidationContext context);

    /// <summary>
    /// There is no method or path here, so the schema name alone identifies where the finding sits.
    /// </summary>
    protected Violation CreateViolation(Schema schema, string message) =>
        new(Id, DefaultSeverity, message, schema.Name, schema.PublicId);
}
