/*
 * Holds update values: six required fields, then six nullable settings and five Reset flags that
 * default to false, ending with an optional expected row version.
 */
namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// Every parameter after AllowedOrigins has a default, so callers may leave it out.
/// </summary>
public record UpdateMockServerRequest(
    string Name,
    bool IsActive,
    string ProxyTargetUrl,
    bool ProxyModeEnabled,
    bool CorsEnabled,
    string AllowedOrigins,
    string? FakerLocale = null,
    string? DefaultTimeFormat = null,
    string? DefaultTimeZone = null,
    string? DefaultMockType = null,
    bool? BuiltInMatchingEnabled = null,
    bool? RequireToken = null,
    bool ResetFakerLocale = false,
    bool ResetDefaultTimeFormat = false,
    bool ResetDefaultTimeZone = false,
    bool ResetDefaultMockType = false,
    bool ResetBuiltInMatchingEnabled = false,
    byte[]? ExpectedRowVersion = null);
