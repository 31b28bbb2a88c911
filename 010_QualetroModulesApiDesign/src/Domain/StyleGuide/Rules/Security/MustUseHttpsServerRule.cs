namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Security;

public class MustUseHttpsServerRule : SpecificationRule
{
    public override string Id => "must-use-https-server";
    public override string Name => "Server URL must use HTTPS";
    public override string Description => "The API server URL should use HTTPS for secure communication.";
    public override RuleCategory Category => RuleCategory.Security;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateSpecification(ApiSpecification specification, ValidationContext context)
    {
        // An absent or blank server URL is not reported.
        if (string.IsNullOrWhiteSpace(specification.ServerUrl)) yield break;
        if (!specification.ServerUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            yield return CreateViolation($"Server URL '{specification.ServerUrl}' should use HTTPS.", specification.PublicId);
    }
}
