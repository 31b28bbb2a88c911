using Qualetro.Modules.MockServer.Domain.Models;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Result of a detailed Smart Mock pipeline match — carries the matched rule, source type,
/// generated value and faker type.
/// </summary>
public record SmartMockMatchResult(
    SmartMockMatchingRule MatchedRule,
    SmartMockMatchSource MatchSource,
    string GeneratedValue,
    string FakerType);
