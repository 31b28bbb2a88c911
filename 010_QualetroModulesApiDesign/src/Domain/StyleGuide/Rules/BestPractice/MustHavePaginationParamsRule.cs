/*
 * Flags GET endpoints whose success response schema declares a top-level array but which take none
 * of a fixed set of pagination query parameters. ValidateEndpoint narrows the endpoint step by
 * step and stops quietly at each filter it fails. It calls ReturnsArray to inspect the schema JSON
 * before checking the parameters.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Schemas;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.BestPractice;

public class MustHavePaginationParamsRule : EndpointRule
{
    public override string Id => "must-have-pagination-params";
    public override string Name => "List endpoints should have pagination parameters";
    public override string Description => "GET endpoints that return collections should include pagination query parameters.";
    public override RuleCategory Category => RuleCategory.BestPractice;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Info;

    /// <summary>
    /// Names are matched case-insensitively, so a query parameter named 'Limit' or 'PAGESIZE'
    /// counts.
    /// </summary>
    private static readonly HashSet<string> PaginationParamNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "page", "pageSize", "limit", "offset", "skip", "take", "cursor", "after", "before"
    };

    protected override IEnumerable<Violation> ValidateEndpoint(Endpoint endpoint, ValidationContext context)
    {
        if (endpoint.Method != HttpMethodType.Get)
            yield break;

        // Only the first 2xx response in list order is examined, so a later 2xx response that
        // returns an array is not considered.
        var successResponse = endpoint.Responses.FirstOrDefault(r => r.StatusCode is >= 200 and < 300);
        if (successResponse is null)
            yield break;

        if (!ReturnsArray(successResponse))
            yield break;

        // A matching name in the path or a header does not count. For example, GET /users
        // returning an array with a query parameter 'cursor' passes.
        var hasPagingParams = endpoint.Parameters
            .Where(p => p.In == ParameterLocation.Query)
            .Any(p => PaginationParamNames.Contains(p.Name));

        if (!hasPagingParams)
        {
            yield return CreateViolation(endpoint, "GET endpoint returning a collection should have pagination parameters (e.g., page, limit, offset).");
        }
    }

    /// <summary>
    /// A blank schema, a missing type property or JSON that fails to parse all count as not an
    /// array, so none of them raises a violation.
    /// </summary>
    private static bool ReturnsArray(EndpointResponse response)
    {
        if (string.IsNullOrWhiteSpace(response.SchemaJson))
            return false;

        try
        {
            var doc = System.Text.Json.JsonDocument.Parse(response.SchemaJson);
            if (doc.RootElement.TryGetProperty("type", out var typeNode)
                && JsonSchemaTypeReader.Declares(typeNode, "array"))
            {
                return true;
            }
        }
        catch
        {
        }

        return false;
    }
}
