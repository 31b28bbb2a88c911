/*
 * Base for rules that look at the specification as a whole rather than at individual items.
 * Validate makes a single call to ValidateSpecification. CreateViolation leaves the location null
 * and can optionally attach the public id of one entity.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

public abstract class SpecificationRule : IStyleGuideRule
{
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract RuleCategory Category { get; }
    public abstract RuleSeverity DefaultSeverity { get; }
    public RuleTarget Target => RuleTarget.Specification;

    /// <summary>Override to restrict this rule to specific OpenAPI version strings. Defaults to v3.0 and v3.1.</summary>
    public virtual IReadOnlyList<string> ApplicableVersions => ["v3.0", "v3.1"];

    /// <summary>
    /// Called once per context, not once per endpoint or schema.
    /// </summary>
    public IEnumerable<Violation> Validate(ValidationContext context) =>
        ValidateSpecification(context.Specification, context);

    protected abstract IEnumerable<Violation> ValidateSpecification(
        ApiSpecification specification,
        ValidationContext context);

    /// <summary>
    /// When entityPublicId is omitted, the finding points at the specification in general.
    /// </summary>
    protected Violation CreateViolation(string message, Guid? entityPublicId = null) =>
        new(Id, DefaultSeverity, message, null, entityPublicId);
}
