using System.Globalization;
using Qualetro.Modules.Testing.Domain.Entities;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Classifies a linked (non-ad-hoc) request's outcome. A linked request that
/// never executed, and a linked request answered 404 without an expected-404
/// assertion, both count as NOT IMPLEMENTED — the endpoint exists in the
/// contract but has no real service behind it. Ad-hoc (unlinked) 404s are
/// never flagged.
/// </summary>
public static class NotImplementedDetector
{
    /// <summary>
    /// Unlinked (ad-hoc) cases are never flagged. For linked cases a transport error counts
    /// regardless of status.
    /// </summary>
    public static bool IsNotImplemented(TestCase testCase, int statusCode, bool requestErrored)
    {
        if (!testCase.LinkedEndpointId.HasValue) return false;

        if (requestErrored) return true;

        return statusCode == 404 && !ExpectsStatus(testCase, 404);
    }

    private static bool ExpectsStatus(TestCase testCase, int statusCode)
    {
        // Only an enabled Status/Equals assertion of exactly "404" (whitespace trimmed) suppresses
        // the flag. Ranges or other operators do not.
        var expected = statusCode.ToString(CultureInfo.InvariantCulture);
        return testCase.Assertions.Any(a =>
            a.IsEnabled
            && a.Type == AssertionType.Status
            && a.Operator == AssertionOperator.Equals
            && string.Equals(a.ExpectedValue?.Trim(), expected, StringComparison.Ordinal));
    }
}
