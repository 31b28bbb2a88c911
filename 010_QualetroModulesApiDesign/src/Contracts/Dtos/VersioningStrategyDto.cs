using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Version policy output DTO
/// </summary>
public record VersioningStrategyDto(
    VersioningStrategyType StrategyType,
    string? ParameterName,
    string? UrlPattern,
    DefaultVersionBehavior DefaultBehavior,
    bool StrictMode);

/// <summary>
/// Set Policy Result DTO
/// </summary>
/// <param name="Strategy"> Current version policy</param>
/// <param name="HasPublishedVersionsWarning">Does it have a release version and will incompatible policy changes be gated?</param>
public record SetVersioningStrategyResultDto(
    VersioningStrategyDto Strategy,
    bool HasPublishedVersionsWarning);
