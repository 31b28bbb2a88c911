/*
 * Describes which responses a header policy covers, and can only be built through Create. Create
 * checks that the scope type and its two optional values fit together before storing them. The
 * entity has no mutators, so a scope keeps the validated values it was created with.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

public class HeaderPolicyScope : Entity
{
    public long HeaderPolicyId { get; private set; }
    public HeaderPolicyScopeType ScopeType { get; private set; }
    public string? StatusCodeRange { get; private set; }
    public int? ExactStatusCode { get; private set; }

    public HeaderPolicy HeaderPolicy { get; private set; } = null!;

    private HeaderPolicyScope() { }

    public static HeaderPolicyScope Create(
        long headerPolicyId,
        HeaderPolicyScopeType scopeType,
        string? statusCodeRange = null,
        int? exactStatusCode = null)
    {
        // Worked cases: (All, null, null) passes; (Range, "4xx", null) passes; (Range, "3xx",
        // null) throws; (Exact, null, 404) passes; (Exact, null, 600) throws; and (Exact, "4xx",
        // 404) throws on the second check.
        switch (scopeType)
        {
            case HeaderPolicyScopeType.All:
                if (statusCodeRange is not null || exactStatusCode.HasValue)
                    throw new ValidationException(
                        "StatusCodeRange and ExactStatusCode must be null for ScopeType 'All'.",
                        "INVALID_HEADER_POLICY_SCOPE");
                break;

            case HeaderPolicyScopeType.Range:
                // The match is exact and case-sensitive, so "4XX" and " 4xx" are rejected, and
                // there is no option for 1xx or 3xx.
                if (statusCodeRange is not ("2xx" or "4xx" or "5xx"))
                    throw new ValidationException(
                        "StatusCodeRange must be '2xx', '4xx', or '5xx' for ScopeType 'Range'.",
                        "INVALID_HEADER_POLICY_SCOPE");
                if (exactStatusCode.HasValue)
                    throw new ValidationException(
                        "ExactStatusCode must be null for ScopeType 'Range'.",
                        "INVALID_HEADER_POLICY_SCOPE");
                break;

            case HeaderPolicyScopeType.Exact:
                // Both bounds are inclusive, so 100 and 599 pass while 99 and 600 throw.
                if (!exactStatusCode.HasValue || exactStatusCode.Value < 100 || exactStatusCode.Value > 599)
                    throw new ValidationException(
                        "ExactStatusCode must be between 100 and 599 for ScopeType 'Exact'.",
                        "INVALID_HEADER_POLICY_SCOPE");
                if (statusCodeRange is not null)
                    throw new ValidationException(
                        "StatusCodeRange must be null for ScopeType 'Exact'.",
                        "INVALID_HEADER_POLICY_SCOPE");
                break;

            default:
                // An undefined enum value, such as one cast from an int, reaches this branch and
                // throws ArgumentOutOfRangeException rather than ValidationException.
                throw new ArgumentOutOfRangeException(nameof(scopeType));
        }

        return new HeaderPolicyScope
        {
            HeaderPolicyId = headerPolicyId,
            ScopeType = scopeType,
            StatusCodeRange = statusCodeRange,
            ExactStatusCode = exactStatusCode
        };
    }
}
