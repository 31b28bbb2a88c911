/*
 * Flags an endpoint whose operation id fails the camelCase check, yielding at most one info-level
 * violation per endpoint.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Naming;

public class OperationIdMustBeCamelCaseRule : EndpointRule
{
    public override string Id => "operation-id-must-be-camel-case";
    public override string Name => "Operation IDs must use camelCase";
    public override string Description => "Operation IDs should use camelCase naming convention (e.g., 'getUsers').";
    public override RuleCategory Category => RuleCategory.Naming;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Info;

    protected override IEnumerable<Violation> ValidateEndpoint(Endpoint endpoint, ValidationContext context)
    {
        // Endpoints whose operation id is null or empty are not checked at all, while a
        // whitespace-only id is still passed to the camelCase test.
        if (string.IsNullOrEmpty(endpoint.OperationId)) yield break;

        if (!endpoint.OperationId.IsCamelCase())
        {
            yield return CreateViolation(endpoint, $"Operation ID '{endpoint.OperationId}' should be camelCase.");
        }
    }
}
