/*
 * Checks each literal segment of an endpoint path against a naming convention chosen per rule
 * through the validation context, defaulting to kebab-case. It reports one violation per
 * nonconforming segment, with a suggested converted spelling. The supported conventions are
 * exposed as a list of choices.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Naming;

public class PathMustBeKebabCaseRule : EndpointRule, ISupportsNamingConvention
{
    public override string Id => "path-must-be-kebab-case";
    public override string Name => "URL paths must follow the configured case convention";
    public override string Description => "Path segments (excluding path parameters) must follow the configured naming convention (default: kebab-case).";
    public override RuleCategory Category => RuleCategory.Naming;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;
    public NamingConvention DefaultConvention => NamingConvention.KebabCase;
    public IReadOnlyList<NamingConvention> SupportedConventions { get; } =
        [NamingConvention.KebabCase, NamingConvention.CamelCase, NamingConvention.PascalCase, NamingConvention.Lowercase];

    protected override IEnumerable<Violation> ValidateEndpoint(Endpoint endpoint, ValidationContext context)
    {
        // The effective convention is looked up by this rule's Id, with DefaultConvention passed
        // in as the fallback value.
        var convention = context.GetEffectiveNamingConvention(Id, DefaultConvention);
        var conventionName = convention.ToWire();

        // Splitting on '/' with empty entries removed turns "/user-accounts/{id}/" into
        // "user-accounts" and "{id}"; segments beginning with '{' are path parameters and are
        // dropped.
        var segments = endpoint.Path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(s => !s.StartsWith('{'));

        foreach (var segment in segments)
        {
            if (!segment.Matches(convention))
            {
                yield return CreateViolation(endpoint,
                    $"Path segment '{segment}' should be {conventionName}: '{segment.Convert(convention)}'");
            }
        }
    }
}
