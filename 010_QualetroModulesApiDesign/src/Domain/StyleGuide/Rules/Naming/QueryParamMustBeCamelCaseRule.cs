/*
 * Reports one violation for each query parameter whose name fails the camelCase check.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Naming;

public class QueryParamMustBeCamelCaseRule : ParameterRule
{
    public override string Id => "query-param-must-be-camel-case";
    public override string Name => "Query parameters must use camelCase";
    public override string Description => "Query parameter names should use camelCase naming convention.";
    public override RuleCategory Category => RuleCategory.Naming;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateParameter(EndpointParameter parameter, Endpoint endpoint, ValidationContext context)
    {
        // The location is checked first, so 'X-Trace-Id' as a header passes here while 'page_size'
        // as a query parameter is reported.
        if (parameter.In != ParameterLocation.Query) yield break;

        if (!parameter.Name.IsCamelCase())
        {
            yield return CreateViolation(parameter, endpoint, $"Query parameter '{parameter.Name}' should be camelCase.");
        }
    }
}
