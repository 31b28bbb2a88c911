/*
 * Holds one fixed set of rule instances and lets callers fetch all of them, one by id, or those
 * for a given target. The list and the id lookup are static and are built once when the type is
 * first used, so every registry instance returns the same rule objects.
 */
using Qualetro.Modules.ApiDesign.Domain.BreakingChanges;
using Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Endpoint;
using Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Metadata;
using Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Parameter;
using Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Schema;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges;

public class BreakingChangeRuleRegistry
{
    private static readonly IReadOnlyList<IBreakingChangeRule> AllRules =
    [
        new EndpointRemovedRule(),
        new EndpointMethodChangedRule(),
        new EndpointPathChangedRule(),
        new EndpointDeprecatedRule(),
        new RequiredParamAddedRule(),
        new ParamRemovedRule(),
        new ParamTypeChangedRule(),
        new ParamMadeRequiredRule(),
        new OptionalParamAddedRule(),
        new ResponseFieldRemovedRule(),
        new ResponseTypeChangedRule(),
        new RequiredRequestFieldAddedRule(),
        new RequiredRequestBodyFieldAddedRule(),
        new SchemaFieldMadeRequiredRule(),
        new SchemaFieldMadeOptionalRule(),
        new EnumValueRemovedRule(),
        new ResponseFieldAddedRule(),
        new EnumValueAddedRule(),
        new DescriptionChangedRule(),
        new SummaryChangedRule(),
        new ExampleChangedRule()
    ];

    /// <summary>
    /// ToDictionary throws on a repeated RuleId. Because this runs during static initialization, a
    /// duplicate surfaces as a TypeInitializationException the first time the registry is used.
    /// </summary>
    private static readonly Dictionary<string, IBreakingChangeRule> RulesById =
        AllRules.ToDictionary(r => r.RuleId);

    public IReadOnlyList<IBreakingChangeRule> GetAllRules() => AllRules;

    public IBreakingChangeRule? GetRuleById(string ruleId)
    {
        // The lookup is exact and case-sensitive, and an unknown id yields null rather than
        // throwing.
        return RulesById.GetValueOrDefault(ruleId);
    }

    public IReadOnlyList<IBreakingChangeRule> GetRulesByTarget(DiffTarget target)
    {
        // Builds a new list on each call, kept in registry order, and returns it empty when no
        // rule has that target.
        return AllRules.Where(r => r.Target == target).ToList();
    }
}
