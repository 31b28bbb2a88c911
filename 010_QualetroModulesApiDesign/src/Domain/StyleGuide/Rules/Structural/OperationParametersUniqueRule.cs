/*
 * Groups an endpoint's parameters by lower-cased name and location and yields one error for each
 * group with more than one member.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Structural;

/// <summary>
/// Each operation must not have duplicate parameters (same name and location).
/// </summary>
public class OperationParametersUniqueRule : EndpointRule
{
    public override string Id => "operation-parameters-unique";
    public override string Name => "Operation parameters must be unique";
    public override string Description =>
        "Each operation must not have duplicate parameters with the same name and location.";
    public override RuleCategory Category => RuleCategory.Structural;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Error;

    protected override IEnumerable<Violation> ValidateEndpoint(
        Endpoint endpoint, ValidationContext context)
    {
        // Names are compared without regard to case, while the location must match exactly; id and
        // ID both in query form a group, but id in path and id in query do not.
        var duplicateGroups = endpoint.Parameters
            .GroupBy(p => (Name: p.Name.ToLowerInvariant(), p.In))
            .Where(g => g.Count() > 1);

        foreach (var group in duplicateGroups)
        {
            // The message shows the first parameter's original spelling, with one violation per
            // group even when three parameters share the key.
            var first = group.First();
            yield return CreateViolation(endpoint,
                $"Duplicate parameter '{first.Name}' in '{group.Key.In}'.");
        }
    }
}
