using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Structural;

/// <summary>
/// RFC 9110 forbids a message body on responses with status codes
/// <c>204 No Content</c> and <c>304 Not Modified</c>. Exported OpenAPI that
/// declares one makes code generators emit dead deserialization code.
/// </summary>
public class NoBodyOnNoContentStatusRule : ResponseRule
{
    private static readonly int[] BodilessStatusCodes = [204, 304];

    public override string Id => "no-body-on-no-content-status";
    public override string Name => "204 and 304 responses must not have a body";

    public override string Description =>
        "RFC 9110 forbids a message body on 204 No Content and 304 Not Modified. " +
        "Exported OpenAPI that declares one makes code generators emit dead " +
        "deserialization code.";

    public override RuleCategory Category => RuleCategory.Structural;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateResponse(
        EndpointResponse response, Endpoint endpoint, ValidationContext context)
    {
        // Only exactly 204 and 304 are checked; other bodiless codes such as 1xx are not covered.
        if (!BodilessStatusCodes.Contains(response.StatusCode))
            yield break;

        // Any of a schema, a referenced schema, a response component or an example counts as
        // declaring a body.
        var hasBody = !string.IsNullOrWhiteSpace(response.SchemaJson)
            || response.SchemaId.HasValue
            || response.ResponseComponentId.HasValue
            || !string.IsNullOrWhiteSpace(response.Example);

        if (hasBody)
        {
            yield return CreateViolation(response, endpoint,
                $"Response {response.StatusCode} must not have a body.");
        }
    }
}
