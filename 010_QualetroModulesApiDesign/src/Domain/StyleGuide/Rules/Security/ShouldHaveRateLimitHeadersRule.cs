/*
 * Looks at an endpoint's first success response. It reports an info-level violation when that
 * response's headers, stored as JSON object text, name none of the listed rate-limit headers.
 * Endpoints without a 2xx response are skipped.
 */
namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.Security;

public class ShouldHaveRateLimitHeadersRule : EndpointRule
{
    public override string Id => "should-have-rate-limit-headers";
    public override string Name => "Responses should include rate limit headers";
    public override string Description => "Success responses should include rate limiting headers (e.g., X-RateLimit-Limit, X-RateLimit-Remaining).";
    public override RuleCategory Category => RuleCategory.Security;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Info;

    /// <summary>
    /// Compared without regard to case, so "x-ratelimit-limit" counts the same as
    /// "X-RateLimit-Limit".
    /// </summary>
    private static readonly HashSet<string> RateLimitHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "X-RateLimit-Limit", "X-RateLimit-Remaining", "X-RateLimit-Reset",
        "RateLimit-Limit", "RateLimit-Remaining", "RateLimit-Reset",
        "Retry-After", "X-Rate-Limit-Limit", "X-Rate-Limit-Remaining"
    };

    protected override IEnumerable<Violation> ValidateEndpoint(Endpoint endpoint, ValidationContext context)
    {
        // Only the first response in the 200-299 range, in list order, is examined; a later 2xx
        // response with headers is not consulted.
        var successResponse = endpoint.Responses.FirstOrDefault(r => r.StatusCode is >= 200 and < 300);
        if (successResponse is null) yield break;

        if (!HasRateLimitHeader(successResponse))
        {
            yield return CreateViolation(endpoint, "Success response does not include rate limit headers.");
        }
    }

    private static bool HasRateLimitHeader(EndpointResponse response)
    {
        // Blank header text, malformed JSON and any JSON that is not an object all count as having
        // no rate-limit header.
        if (string.IsNullOrWhiteSpace(response.Headers)) return false;

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(response.Headers);
            var root = doc.RootElement;
            if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // Only property names matter; for {"Retry-After": {...}} the first match returns
                // true at once.
                foreach (var prop in root.EnumerateObject())
                {
                    if (RateLimitHeaders.Contains(prop.Name))
                        return true;
                }
            }
        }
        catch { }

        return false;
    }
}
