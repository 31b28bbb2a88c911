/*
 * Base for rules that inspect every response of every endpoint. Validate walks the endpoints, then
 * each endpoint's responses, and passes each response with its endpoint to the subclass.
 * CreateViolation locates a finding by method, path and status code, keyed to the endpoint's
 * public id.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

public abstract class ResponseRule : IStyleGuideRule
{
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract RuleCategory Category { get; }
    public abstract RuleSeverity DefaultSeverity { get; }
    public RuleTarget Target => RuleTarget.Response;

    /// <summary>Override to restrict this rule to specific OpenAPI version strings. Defaults to v3.0 and v3.1.</summary>
    public virtual IReadOnlyList<string> ApplicableVersions => ["v3.0", "v3.1"];

    /// <summary>
    /// Endpoints with no responses yield no findings, and the nested SelectMany runs only when the
    /// result is enumerated.
    /// </summary>
    public IEnumerable<Violation> Validate(ValidationContext context) =>
        context.Endpoints.SelectMany(e =>
            e.Responses.SelectMany(r => ValidateResponse(r, e, context)));

    protected abstract IEnumerable<Violation> ValidateResponse(
        EndpointResponse response,
        Endpoint endpoint,
        ValidationContext context);

    protected Violation CreateViolation(EndpointResponse response, Endpoint endpoint, string message)
    {
        // For example, a Post endpoint on /orders with status code 201 gives "POST /orders > 201".
        var location = $"{endpoint.Method.ToString().ToUpperInvariant()} {endpoint.Path} > {response.StatusCode}";
        return new Violation(Id, DefaultSeverity, message, location, endpoint.PublicId);
    }
}
