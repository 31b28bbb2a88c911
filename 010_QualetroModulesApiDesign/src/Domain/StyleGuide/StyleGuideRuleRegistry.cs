/*
 * Holds one static instance of each of the 56 built-in rules, listed by category. It answers
 * lookups for all rules, for a rule by id, and for rules by category. The same instances are
 * shared by every caller and every validation.
 */
using Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.BestPractice;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Completeness;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Naming;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Security;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Structural;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Versioning;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

public class StyleGuideRuleRegistry
{
    /// <summary>
    /// Category counts are noted in the comments. The list order sets the run order and report
    /// order when this list is passed to StyleGuideEngine.
    /// </summary>
    private static readonly IReadOnlyList<IStyleGuideRule> AllRules =
    [
        // Naming (8)
        new PathMustBeKebabCaseRule(),
        new PropertyMustBeCamelCaseRule(),
        new QueryParamMustBeCamelCaseRule(),
        new SchemaNameMustBePascalCaseRule(),
        new OperationIdMustBeCamelCaseRule(),
        new EnumValuesMustBeUpperSnakeCaseRule(),
        new PathParamMustBeCamelCaseRule(),
        new HeaderMustBeTrainCaseRule(),

        // Completeness (10)
        new MustHaveOperationDescriptionRule(),
        new MustHaveOperationSummaryRule(),
        new MustHaveSchemaDescriptionRule(),
        new MustHaveContactInfoRule(),
        new MustHaveApiVersionRule(),
        new MustHaveLicenseRule(),
        new MustHaveServerUrlRule(),
        new MustHaveResponseDescriptionRule(),
        new MustHaveParameterDescriptionRule(),
        new MustHaveTagDescriptionRule(),

        // BestPractice (14)
        new MustHaveDefaultResponseRule(),
        new MustUseProblemJsonForErrorsRule(),
        new MustHavePaginationParamsRule(),
        new MustReturnJsonObjectNotArrayRule(),
        new NoEmptyPathSegmentsRule(),
        new NoTrailingSlashRule(),
        new OperationIdMustBeUniqueRule(),
        new PathParamsMustBeDeclaredRule(),
        new ServerNotExampleComRule(),
        new OperationIdValidInUrlRule(),
        new NoUnusedComponentsRule(),
        new NoDanglingRefsRule(),
        new TagsMustBeUniqueRule(),
        new OperationTagMustBeDefinedRule(),

        // Security (10)
        new MustDefineSecuritySchemeRule(),
        new MustUseHttpsServerRule(),
        new MustHaveAuthOnEndpointsRule(),
        new ShouldHaveRateLimitHeadersRule(),
        new NoApiKeyInQueryParamRule(),
        new MustDefineErrorResponsesRule(),
        new NoEvalInMarkdownRule(),
        new NoScriptTagsInMarkdownRule(),
        new SecuritySchemeMustExistRule(),
        new NoSensitiveFieldsInSchemaRule(),

        // Structural (10)
        new OperationMustHaveSuccessResponseRule(),
        new OperationParametersUniqueRule(),
        new ArrayMustHaveItemsRule(),
        new TypedEnumRule(),
        new NoDuplicateEnumValuesRule(),
        new PathNotIncludeQueryRule(),
        new NoRefSiblingsRule(),
        new ExamplesMustValidateAgainstSchemaRule(),
        new MediaExamplesMustValidateAgainstSchemaRule(),
        new NoBodyOnNoContentStatusRule(),

        // Versioning (4)
        new VersioningStrategyDefinedRule(),
        new VersioningUrlConsistencyRule(),
        new VersioningSunsetPolicyRule(),
        new VersioningAliasDefinedRule(),
    ];

    /// <summary>
    /// ToDictionary throws on a repeated key, so every rule Id must be unique or type
    /// initialization fails.
    /// </summary>
    private static readonly Dictionary<string, IStyleGuideRule> RulesById =
        AllRules.ToDictionary(r => r.Id);

    /// <summary>
    /// Returns the shared static list itself, not a copy.
    /// </summary>
    public IReadOnlyList<IStyleGuideRule> GetAllRules() => AllRules;

    /// <summary>
    /// Uses the default case-sensitive string comparer, and returns null for an unknown id.
    /// </summary>
    public IStyleGuideRule? GetRuleById(string ruleId) => RulesById.GetValueOrDefault(ruleId);

    /// <summary>
    /// Builds a new list on each call, in registry order, which is empty when no rule has that
    /// category.
    /// </summary>
    public IReadOnlyList<IStyleGuideRule> GetRulesByCategory(RuleCategory category) =>
        AllRules.Where(r => r.Category == category).ToList();
}
