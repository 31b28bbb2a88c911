/*
 * Flags endpoints whose non-empty operation ID is also used by another endpoint, with each
 * duplicate after the first in a group reported as an error located by HTTP method and path.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.BestPractice;

public class OperationIdMustBeUniqueRule : IStyleGuideRule
{
    public string Id => "operation-id-must-be-unique";
    public string Name => "Operation IDs must be unique";
    public string Description => "Each operation ID must be unique across all endpoints in the specification.";
    public RuleCategory Category => RuleCategory.BestPractice;
    public RuleSeverity DefaultSeverity => RuleSeverity.Error;
    public RuleTarget Target => RuleTarget.Endpoint;
    public IReadOnlyList<string> ApplicableVersions => ["v3.0", "v3.1"];

    public IEnumerable<Violation> Validate(ValidationContext context)
    {
        // Null and empty IDs are filtered out so endpoints without an operation ID never count as
        // duplicates of each other. GroupBy uses the default string comparer, so "getUser" and
        // "GetUser" land in separate groups.
        var duplicates = context.Endpoints
            .Where(e => !string.IsNullOrEmpty(e.OperationId))
            .GroupBy(e => e.OperationId!)
            .Where(g => g.Count() > 1);

        foreach (var group in duplicates)
        {
            // The first endpoint in each group is treated as the owner and not reported. Three
            // endpoints sharing "getUser" give two violations.
            foreach (var endpoint in group.Skip(1))
            {
                // Produces a location such as "GET /users/{id}".
                var path = $"{endpoint.Method.ToString().ToUpperInvariant()} {endpoint.Path}";
                yield return new Violation(
                    Id,
                    DefaultSeverity,
                    $"Duplicate operation ID '{group.Key}' (also used by another endpoint).",
                    path,
                    endpoint.PublicId);
            }
        }
    }
}
