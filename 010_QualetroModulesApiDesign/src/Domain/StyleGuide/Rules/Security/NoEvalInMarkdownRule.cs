/*
 * Scans free-text description fields across the whole specification for the substring "eval(" and
 * reports each hit as an error. It implements the rule interface directly. Validate walks the
 * specification description, then every endpoint with its parameters and responses, and finally
 * every schema. It builds each violation itself, with a location string and the owning entity's
 * public id.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Security;

public class NoEvalInMarkdownRule : IStyleGuideRule
{
    public string Id => "no-eval-in-markdown";
    public string Name => "Descriptions must not contain eval()";
    public string Description => "Description fields must not contain eval() calls which could be exploited for XSS in rendered API documentation.";
    public RuleCategory Category => RuleCategory.Security;
    public RuleSeverity DefaultSeverity => RuleSeverity.Error;
    public RuleTarget Target => RuleTarget.Specification;
    public IReadOnlyList<string> ApplicableVersions => ["v3.0", "v3.1"];

    public IEnumerable<Violation> Validate(ValidationContext context)
    {
        if (ContainsEval(context.Specification.Description))
            yield return new Violation(Id, DefaultSeverity, "API specification description contains eval().", null, context.Specification.PublicId);

        foreach (var endpoint in context.Endpoints)
        {
            // Locations read like "GET /users". Parameter and response hits extend this with " > "
            // plus the parameter name or status code, e.g. "GET /users > 404", and those
            // violations carry the endpoint's public id.
            var endpointPath = $"{endpoint.Method.ToString().ToUpperInvariant()} {endpoint.Path}";

            if (ContainsEval(endpoint.Description))
                yield return new Violation(Id, DefaultSeverity, "Endpoint description contains eval().", endpointPath, endpoint.PublicId);

            foreach (var param in endpoint.Parameters)
                if (ContainsEval(param.Description))
                    yield return new Violation(Id, DefaultSeverity, $"Parameter '{param.Name}' description contains eval().", $"{endpointPath} > {param.Name}", endpoint.PublicId);

            foreach (var response in endpoint.Responses)
                if (ContainsEval(response.Description))
                    yield return new Violation(Id, DefaultSeverity, $"Response {response.StatusCode} description contains eval().", $"{endpointPath} > {response.StatusCode}", endpoint.PublicId);
        }

        // Schema hits use the bare schema name as location and the schema's own public id.
        foreach (var schema in context.Schemas)
            if (ContainsEval(schema.Description))
                yield return new Violation(Id, DefaultSeverity, $"Schema '{schema.Name}' description contains eval().", schema.Name, schema.PublicId);
    }

    /// <summary>
    /// Matching ignores case and a null description never matches, so "EVAL(" is caught but "eval
    /// (" with a space is not.
    /// </summary>
    static bool ContainsEval(string? value) => value is not null && value.Contains("eval(", StringComparison.OrdinalIgnoreCase);
}
