/*
 * Declares immutable records for mock server data: a detail record with each setting next to a
 * nullable override and a matching inherited flag, and a create request that carries only a name.
 */
using System;

namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// Parameters after AccessToken are optional: omitted, every override and RowVersion is null and
/// every Is...Inherited flag is true.
/// </summary>
public record MockServerDetailDto(
    Guid Id,
    string MockCode,
    string Name,
    bool IsActive,
    string ProxyTargetUrl,
    bool ProxyModeEnabled,
    bool CorsEnabled,
    string AllowedOrigins,
    string MockUrl,
    int RuleCount,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string FakerLocale,
    string DefaultTimeFormat,
    string DefaultTimeZone,
    string DefaultMockType,
    bool BuiltInMatchingEnabled,
    bool RequireToken,
    string AccessToken,
    string? FakerLocaleOverride = null,
    string? DefaultTimeFormatOverride = null,
    string? DefaultTimeZoneOverride = null,
    string? DefaultMockTypeOverride = null,
    bool? BuiltInMatchingEnabledOverride = null,
    bool IsFakerLocaleInherited = true,
    bool IsDefaultTimeFormatInherited = true,
    bool IsDefaultTimeZoneInherited = true,
    bool IsDefaultMockTypeInherited = true,
    bool IsBuiltInMatchingEnabledInherited = true,
    string? RowVersion = null);

public record CreateMockServerRequest(string Name);
