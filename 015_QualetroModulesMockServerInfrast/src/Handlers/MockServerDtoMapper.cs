using System.Text.Json;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Maps MockServer domain aggregates to their shared contract DTOs. Resolved tunables are flattened
/// against the owner's OrgMockServerDefaults so API consumers never need to join the defaults table.
/// </summary>
public static class MockServerDtoMapper
{
    /// <summary>
    /// Each tunable appears three ways: the effective value (override, else the org default), the
    /// raw override, and an Is*Inherited flag that is true when no override is set.
    /// </summary>
    public static Contracts.Dtos.MockServerDetailDto ToDetailDto(
        Domain.Entities.MockServer mockServer,
        OrgMockServerDefaults orgDefaults,
        string baseUrl,
        int ruleCount)
    {
        // Enum values become camelCase names, so a member named DefaultValue would appear as
        // "defaultValue".
        return new Contracts.Dtos.MockServerDetailDto(
            Id: mockServer.PublicId,
            MockCode: mockServer.MockCode,
            Name: mockServer.Name,
            IsActive: mockServer.IsActive,
            ProxyTargetUrl: mockServer.ProxyTargetUrl,
            ProxyModeEnabled: mockServer.ProxyModeEnabled,
            CorsEnabled: mockServer.CorsEnabled,
            AllowedOrigins: mockServer.AllowedOrigins,
            MockUrl: mockServer.GetMockUrl(baseUrl),
            RuleCount: ruleCount,
            CreatedAt: mockServer.CreatedAt,
            ModifiedAt: mockServer.ModifiedAt,
            FakerLocale: mockServer.GetEffectiveFakerLocale(orgDefaults),
            DefaultTimeFormat: JsonNamingPolicy.CamelCase.ConvertName(mockServer.GetEffectiveDefaultTimeFormat(orgDefaults).ToString()),
            DefaultTimeZone: mockServer.GetEffectiveDefaultTimeZone(orgDefaults),
            DefaultMockType: JsonNamingPolicy.CamelCase.ConvertName(mockServer.GetEffectiveDefaultMockType(orgDefaults).ToString()),
            BuiltInMatchingEnabled: mockServer.GetEffectiveBuiltInMatchingEnabled(orgDefaults),
            RequireToken: mockServer.RequireToken,
            AccessToken: mockServer.AccessToken,
            FakerLocaleOverride: mockServer.FakerLocaleOverride,
            DefaultTimeFormatOverride: mockServer.DefaultTimeFormatOverride?.ToString() is { } tf
                ? JsonNamingPolicy.CamelCase.ConvertName(tf)
                : null,
            DefaultTimeZoneOverride: mockServer.DefaultTimeZoneOverride,
            DefaultMockTypeOverride: mockServer.DefaultMockTypeOverride?.ToString() is { } mt
                ? JsonNamingPolicy.CamelCase.ConvertName(mt)
                : null,
            BuiltInMatchingEnabledOverride: mockServer.BuiltInMatchingEnabledOverride,
            IsFakerLocaleInherited: mockServer.FakerLocaleOverride == null,
            IsDefaultTimeFormatInherited: !mockServer.DefaultTimeFormatOverride.HasValue,
            IsDefaultTimeZoneInherited: mockServer.DefaultTimeZoneOverride == null,
            IsDefaultMockTypeInherited: !mockServer.DefaultMockTypeOverride.HasValue,
            IsBuiltInMatchingEnabledInherited: !mockServer.BuiltInMatchingEnabledOverride.HasValue,
            RowVersion: Convert.ToBase64String(mockServer.RowVersion));
    }
}
