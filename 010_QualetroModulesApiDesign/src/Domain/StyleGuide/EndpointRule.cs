/*
 * Base for style-guide rules that inspect endpoints one at a time. Validate flattens the findings
 * that a subclass's ValidateEndpoint returns for each endpoint in the context. CreateViolation
 * builds each finding with the rule's id and default severity, a method-and-path location, and the
 * endpoint's public id.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

public abstract class EndpointRule : IStyleGuideRule
{
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract RuleCategory Category { get; }
    public abstract RuleSeverity DefaultSeverity { get; }
    public RuleTarget Target => RuleTarget.Endpoint;

    /// <summary>Override to restrict this rule to specific OpenAPI version strings. Defaults to v3.0 and v3.1.</summary>
    public virtual IReadOnlyList<string> ApplicableVersions => ["v3.0", "v3.1"];

    /// <summary>
    /// SelectMany is deferred, so ValidateEndpoint runs only when the caller enumerates the result.
    /// </summary>
    public IEnumerable<Violation> Validate(ValidationContext context) =>
        context.Endpoints.SelectMany(e => ValidateEndpoint(e, context));

    protected abstract IEnumerable<Violation> ValidateEndpoint(
        Endpoint endpoint,
        ValidationContext context);

    protected Violation CreateViolation(Endpoint endpoint, string message)
    {
        // For example, a method whose name is Get on path /users gives the location "GET /users".
        var location = $"{endpoint.Method.ToString().ToUpperInvariant()} {endpoint.Path}";
        return new Violation(Id, DefaultSeverity, message, location, endpoint.PublicId);
    }
}
