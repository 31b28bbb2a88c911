/*
 * Searches every description in the specification for an opening script tag and reports each find
 * as an error-level violation. It implements the rule interface itself. Validate visits the
 * specification description, then each endpoint's own description, parameters and responses, and
 * finally each schema. It composes the location and the public id for every violation it yields.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Security;

public class NoScriptTagsInMarkdownRule : IStyleGuideRule
{
    public string Id => "no-script-tags-in-markdown";
    public string Name => "Descriptions must not contain script tags";
    public string Description => "Description fields must not contain <script> tags which could be exploited for XSS in rendered API documentation.";
    public RuleCategory Category => RuleCategory.Security;
    public RuleSeverity DefaultSeverity => RuleSeverity.Error;
    public RuleTarget Target => RuleTarget.Specification;
    public IReadOnlyList<string> ApplicableVersions => ["v3.0", "v3.1"];

    public IEnumerable<Violation> Validate(ValidationContext context)
    {
        if (ContainsScript(context.Specification.Description))
            yield return new Violation(Id, DefaultSeverity, "API specification description contains a <script> tag.", null, context.Specification.PublicId);

        foreach (var endpoint in context.Endpoints)
        {
            // The method's name is upper-cased and joined to the path, e.g. "GET /orders". The
            // spec-level hit has a null location, child hits append " > " plus a name or status
            // code, and schema hits use the schema name.
            var endpointPath = $"{endpoint.Method.ToString().ToUpperInvariant()} {endpoint.Path}";

            if (ContainsScript(endpoint.Description))
                yield return new Violation(Id, DefaultSeverity, "Endpoint description contains a <script> tag.", endpointPath, endpoint.PublicId);

            foreach (var param in endpoint.Parameters)
                if (ContainsScript(param.Description))
                    yield return new Violation(Id, DefaultSeverity, $"Parameter '{param.Name}' description contains a <script> tag.", $"{endpointPath} > {param.Name}", endpoint.PublicId);

            foreach (var response in endpoint.Responses)
                if (ContainsScript(response.Description))
                    yield return new Violation(Id, DefaultSeverity, $"Response {response.StatusCode} description contains a <script> tag.", $"{endpointPath} > {response.StatusCode}", endpoint.PublicId);
        }

        foreach (var schema in context.Schemas)
            if (ContainsScript(schema.Description))
                yield return new Violation(Id, DefaultSeverity, $"Schema '{schema.Name}' description contains a <script> tag.", schema.Name, schema.PublicId);
    }

    /// <summary>
    /// The test is case-insensitive and looks only for "&lt;script", so "&lt;SCRIPT src=...&gt;"
    /// matches while a null description never does.
    /// </summary>
    static bool ContainsScript(string? value) => value is not null && value.Contains("<script", StringComparison.OrdinalIgnoreCase);
}
