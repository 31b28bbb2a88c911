/*
 * Base for rules that inspect every parameter of every endpoint. Validate walks the endpoints,
 * then each endpoint's parameters, and hands each parameter with its endpoint to the subclass.
 * CreateViolation locates a finding by method, path and parameter name.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

public abstract class ParameterRule : IStyleGuideRule
{
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract RuleCategory Category { get; }
    public abstract RuleSeverity DefaultSeverity { get; }
    public RuleTarget Target => RuleTarget.Parameter;

    /// <summary>Override to restrict this rule to specific OpenAPI version strings. Defaults to v3.0 and v3.1.</summary>
    public virtual IReadOnlyList<string> ApplicableVersions => ["v3.0", "v3.1"];

    /// <summary>
    /// Endpoints with no parameters contribute nothing, and evaluation is deferred until
    /// enumeration.
    /// </summary>
    public IEnumerable<Violation> Validate(ValidationContext context) =>
        context.Endpoints.SelectMany(e =>
            e.Parameters.SelectMany(p => ValidateParameter(p, e, context)));

    protected abstract IEnumerable<Violation> ValidateParameter(
        EndpointParameter parameter,
        Endpoint endpoint,
        ValidationContext context);

    protected Violation CreateViolation(EndpointParameter parameter, Endpoint endpoint, string message)
    {
        // For example, a Get endpoint on /users/{id} with parameter id gives "GET /users/{id} >
        // id". The public id recorded is the endpoint's, not the parameter's.
        var location = $"{endpoint.Method.ToString().ToUpperInvariant()} {endpoint.Path} > {parameter.Name}";
        return new Violation(Id, DefaultSeverity, message, location, endpoint.PublicId);
    }
}
