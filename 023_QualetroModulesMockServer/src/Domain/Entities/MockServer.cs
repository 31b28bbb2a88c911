/*
 * Holds one tenant's mock server: its public code, proxy and CORS settings, smart-mock settings,
 * access token, soft-delete state and its mock and matching rules. Create assigns a random
 * lowercase code and a fresh token. Update rewrites the plain settings, and UpdateOverrides
 * manages the nullable per-server overrides. The GetEffective methods resolve each override
 * against an OrgMockServerDefaults supplied by the caller, and GetMockUrl combines the code with a
 * configured host into the server's base address. Every setter is private and the rule lists are
 * exposed read-only, so state changes only through these methods.
 */
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Domain.Models;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.MockServer.Domain.Entities;

public class MockServer : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    /// <summary>
    /// Filled by GenerateMockCode in Create; the null-forgiving default only covers the private
    /// constructor.
    /// </summary>
    public string MockCode { get; private set; } = null!;
    public string? Name { get; private set; }
    public bool IsActive { get; private set; }
    public string? ProxyTargetUrl { get; private set; }
    public bool ProxyModeEnabled { get; private set; }
    /// <summary>
    /// These initializers only take effect for instances built through the private constructor,
    /// because Create sets each of these values itself.
    /// </summary>
    public bool CorsEnabled { get; private set; } = true;
    public string? AllowedOrigins { get; private set; }
    
    // Faker.js / Smart Mock settings
    public string FakerLocale { get; private set; } = "en";
    /// <summary>
    /// The GetEffective methods read only the override fields and the org defaults, so these
    /// per-server values do not feed into them. Without Create this property keeps the enum's zero
    /// value, while Create sets Iso8601.
    /// </summary>
    public TimeFormat DefaultTimeFormat { get; private set; }
    public string DefaultTimeZone { get; private set; } = "UTC";
    public DefaultMockType DefaultMockType { get; private set; }
    public bool BuiltInMatchingEnabled { get; private set; } = true;
    
    // Server-level overrides (nullable = inherit from org)
    public string? FakerLocaleOverride { get; private set; }
    public TimeFormat? DefaultTimeFormatOverride { get; private set; }
    public string? DefaultTimeZoneOverride { get; private set; }
    public DefaultMockType? DefaultMockTypeOverride { get; private set; }
    public bool? BuiltInMatchingEnabledOverride { get; private set; }
    
    // Security settings
    public bool RequireToken { get; private set; }
    /// <summary>
    /// Generated together with the server even while RequireToken is false, so turning RequireToken
    /// on through Update needs no separate generation step; after creation only RegenerateToken
    /// replaces it.
    /// </summary>
    public string? AccessToken { get; private set; }
    
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    /// <summary>
    /// The public views come from AsReadOnly, which wraps the live list: readers see later
    /// additions but cannot add or remove items themselves, and additions go through the internal
    /// AddRule and AddMatchingRule.
    /// </summary>
    private readonly List<MockRule> _rules = [];
    public IReadOnlyCollection<MockRule> Rules => _rules.AsReadOnly();
    
    private readonly List<SmartMockMatchingRuleEntity> _matchingRules = [];
    public IReadOnlyCollection<SmartMockMatchingRuleEntity> MatchingRules => _matchingRules.AsReadOnly();

    private MockServer() { }

    /// <summary>
    /// organizationId and projectId are stored without checks. CORS starts on with AllowedOrigins
    /// "*", and ProxyTargetUrl stays null until a proxy target is set.
    /// </summary>
    public static MockServer Create(long organizationId, long projectId, string? name = null)
    {
        return new MockServer
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            MockCode = GenerateMockCode(),
            Name = name,
            IsActive = true,
            CorsEnabled = true,
            AllowedOrigins = "*",
            FakerLocale = "en",
            DefaultTimeFormat = TimeFormat.Iso8601,
            DefaultTimeZone = "UTC",
            DefaultMockType = DefaultMockType.SmartMockFirst,
            BuiltInMatchingEnabled = true,
            RequireToken = false,
            AccessToken = GenerateAccessToken()
        };
    }

    /// <summary>
    /// Overwrites every plain setting at once, nulls included, so callers must pass the current
    /// values for any fields they mean to keep. It never touches the overrides, MockCode,
    /// AccessToken or the deletion fields.
    /// </summary>
    public void Update(
        string? name,
        bool isActive,
        string? proxyTargetUrl,
        bool proxyModeEnabled,
        bool corsEnabled,
        string? allowedOrigins,
        string fakerLocale,
        TimeFormat defaultTimeFormat,
        string defaultTimeZone,
        DefaultMockType defaultMockType,
        bool builtInMatchingEnabled,
        bool requireToken)
    {
        Name = name;
        IsActive = isActive;
        ProxyTargetUrl = proxyTargetUrl;
        ProxyModeEnabled = proxyModeEnabled;
        CorsEnabled = corsEnabled;
        AllowedOrigins = allowedOrigins;
        FakerLocale = fakerLocale;
        DefaultTimeFormat = defaultTimeFormat;
        DefaultTimeZone = defaultTimeZone;
        DefaultMockType = defaultMockType;
        BuiltInMatchingEnabled = builtInMatchingEnabled;
        RequireToken = requireToken;
    }
    
    /// <summary>
    /// Gets the effective faker locale (server override or org default)
    /// </summary>
    public string GetEffectiveFakerLocale(OrgMockServerDefaults orgDefaults)
        => FakerLocaleOverride ?? orgDefaults.FakerLocale;
    
    /// <summary>
    /// Gets the effective time format (server override or org default)
    /// </summary>
    public TimeFormat GetEffectiveDefaultTimeFormat(OrgMockServerDefaults orgDefaults)
        => DefaultTimeFormatOverride ?? orgDefaults.DefaultTimeFormat;
    
    /// <summary>
    /// Gets the effective time zone (server override or org default)
    /// </summary>
    public string GetEffectiveDefaultTimeZone(OrgMockServerDefaults orgDefaults)
        => DefaultTimeZoneOverride ?? orgDefaults.DefaultTimeZone;
    
    /// <summary>
    /// Gets the effective mock type (server override or org default)
    /// </summary>
    public DefaultMockType GetEffectiveDefaultMockType(OrgMockServerDefaults orgDefaults)
        => DefaultMockTypeOverride ?? orgDefaults.DefaultMockType;
    
    /// <summary>
    /// Gets the effective built-in matching enabled (server override or org default)
    /// </summary>
    public bool GetEffectiveBuiltInMatchingEnabled(OrgMockServerDefaults orgDefaults)
        => BuiltInMatchingEnabledOverride ?? orgDefaults.BuiltInMatchingEnabled;
    
    /// <summary>
    /// Updates override settings. A null value leaves the current override unchanged;
    /// a reset flag clears the override so the org default is inherited.
    /// </summary>
    public void UpdateOverrides(
        string? fakerLocaleOverride,
        TimeFormat? defaultTimeFormatOverride,
        string? defaultTimeZoneOverride,
        DefaultMockType? defaultMockTypeOverride,
        bool? builtInMatchingEnabledOverride,
        bool resetFakerLocale,
        bool resetDefaultTimeFormat,
        bool resetDefaultTimeZone,
        bool resetDefaultMockType,
        bool resetBuiltInMatchingEnabled)
    {
        // All five blocks follow the same rule: a reset flag wins over a supplied value, a
        // supplied value replaces the override, and null without a reset keeps the override. For
        // example, resetFakerLocale true with fakerLocaleOverride "de" clears the override, and
        // GetEffectiveFakerLocale then returns the org's locale.
        if (resetFakerLocale)
            FakerLocaleOverride = null;
        else if (fakerLocaleOverride != null)
            FakerLocaleOverride = fakerLocaleOverride;
            
        if (resetDefaultTimeFormat)
            DefaultTimeFormatOverride = null;
        else if (defaultTimeFormatOverride.HasValue)
            DefaultTimeFormatOverride = defaultTimeFormatOverride;
            
        if (resetDefaultTimeZone)
            DefaultTimeZoneOverride = null;
        else if (defaultTimeZoneOverride != null)
            DefaultTimeZoneOverride = defaultTimeZoneOverride;
            
        if (resetDefaultMockType)
            DefaultMockTypeOverride = null;
        else if (defaultMockTypeOverride.HasValue)
            DefaultMockTypeOverride = defaultMockTypeOverride;
            
        if (resetBuiltInMatchingEnabled)
            BuiltInMatchingEnabledOverride = null;
        else if (builtInMatchingEnabledOverride.HasValue)
            BuiltInMatchingEnabledOverride = builtInMatchingEnabledOverride;
    }

    /// <summary>
    /// Activate and Deactivate change IsActive alone; the deletion and proxy flags are separate.
    /// </summary>
    public void Activate() => IsActive = true;
    public void Deactivate() => IsActive = false;
    
    /// <summary>
    /// A null, empty or whitespace target throws before any field changes, so a failed call leaves
    /// the proxy state as it was.
    /// </summary>
    public void EnableProxyMode(string targetUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetUrl);
        ProxyTargetUrl = targetUrl;
        ProxyModeEnabled = true;
    }
    
    /// <summary>
    /// Only the flag goes off; ProxyTargetUrl stays stored.
    /// </summary>
    public void DisableProxyMode() => ProxyModeEnabled = false;

    /// <summary>
    /// Soft delete: IsActive, the rules and the token stay as they are, and a repeated call
    /// overwrites DeletedAt and DeletedBy.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    internal void AddRule(MockRule rule) => _rules.Add(rule);
    internal void AddMatchingRule(SmartMockMatchingRuleEntity rule) => _matchingRules.Add(rule);
    
    /// <summary>
    /// Regenerates the access token for this mock server.
    /// </summary>
    public void RegenerateToken()
    {
        // Overwrites the previous value; nothing here keeps the old token.
        AccessToken = GenerateAccessToken();
    }
    
    /// <summary>
    /// Generates the full public URL for accessing this mock server.
    /// Format: https://{mockCode}.{publicHost} (e.g., https://a3f9x2lk.mocks.yourdomain.com)
    /// </summary>
    /// <param name="publicHost">The public host from configuration (e.g., "mocks.yourdomain.com")</param>
    /// <returns>Full base URL for the mock server</returns>
    public string GetMockUrl(string publicHost)
    {
        // A blank host gives an empty string, so no address is built from a missing host.
        if (string.IsNullOrWhiteSpace(publicHost))
            return string.Empty;
        
        // Remove any protocol prefix and trailing slashes from host
        var normalizedHost = publicHost.Trim().TrimEnd('/');
        if (normalizedHost.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            normalizedHost = normalizedHost["https://".Length..];
        else if (normalizedHost.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            normalizedHost = normalizedHost["http://".Length..];
        
        return $"https://{MockCode}.{normalizedHost.TrimEnd('/')}";
    }
    
    private static string GenerateAccessToken() => SecureTokens.GenerateBase64Url(32);
    
    private static string GenerateMockCode()
    {
        // Lowercase letters and digits only, so the code fits as the subdomain label that
        // GetMockUrl builds.
        const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
        // Eight independent picks from 36 characters give 36^8, about 2.82 trillion, possible
        // codes.
        return new string(Enumerable.Range(0, 8).Select(_ => chars[Random.Shared.Next(chars.Length)]).ToArray());
    }
}
