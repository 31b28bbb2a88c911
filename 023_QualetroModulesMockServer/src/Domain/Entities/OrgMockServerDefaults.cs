using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.MockServer.Domain.Entities;

/// <summary>
/// Organization-level defaults for MockServer settings.
/// Each organization has exactly one instance of this entity.
/// </summary>
public class OrgMockServerDefaults : AuditableEntity, ITenantEntity
{
    /// <summary>
    /// The organization ID that owns these defaults.
    /// </summary>
    public long OrganizationId { get; private set; }
    
    /// <summary>
    /// Default locale code for Faker.js (e.g., "en", "de", "fr", "ja").
    /// MockServers can override this setting.
    /// </summary>
    public string FakerLocale { get; private set; } = "en";
    
    /// <summary>
    /// Default time format for timestamp generation.
    /// MockServers can override this setting.
    /// </summary>
    public TimeFormat DefaultTimeFormat { get; private set; }
    
    /// <summary>
    /// Default timezone for timestamp generation (e.g., "UTC", "America/New_York").
    /// MockServers can override this setting.
    /// </summary>
    public string DefaultTimeZone { get; private set; } = "UTC";
    
    /// <summary>
    /// Default mock type for new MockServers.
    /// MockServers can override this setting.
    /// </summary>
    public DefaultMockType DefaultMockType { get; private set; }
    
    /// <summary>
    /// Whether built-in smart matching rules are enabled by default.
    /// MockServers can override this setting.
    /// </summary>
    public bool BuiltInMatchingEnabled { get; private set; } = true;
    
    /// <summary>
    /// Collection of enable/disable overrides for built-in template rules.
    /// </summary>
    private readonly List<OrgBuiltInRuleOverride> _builtInRuleOverrides = [];
    /// <summary>
    /// Read-only view. No method in this class adds to or removes from the list.
    /// </summary>
    public IReadOnlyCollection<OrgBuiltInRuleOverride> BuiltInRuleOverrides => _builtInRuleOverrides.AsReadOnly();
    
    /// <summary>
    /// Collection of completely custom organization-level matching rules.
    /// </summary>
    private readonly List<OrgSmartMockMatchingRule> _customRules = [];
    public IReadOnlyCollection<OrgSmartMockMatchingRule> CustomRules => _customRules.AsReadOnly();

    /// <summary>
    /// Private so that instances come only from CreateDefault or from materialisation.
    /// </summary>
    private OrgMockServerDefaults() 
    { 
    }
    
    /// <summary>
    /// Creates a new OrgMockServerDefaults with system defaults for an organization.
    /// </summary>
    /// <param name="organizationId">The organization ID</param>
    /// <returns>A new OrgMockServerDefaults instance</returns>
    public static OrgMockServerDefaults CreateDefault(long organizationId)
    {
        // Only the organization id is set. The other values come from the property initialisers:
        // locale "en", time zone "UTC", built-in matching on, and the default (zero) member of
        // each enum.
        return new OrgMockServerDefaults
        {
            OrganizationId = organizationId
        };
    }
    
    /// <summary>
    /// Updates the organization defaults.
    /// </summary>
    public void Update(
        string? fakerLocale,
        TimeFormat? defaultTimeFormat,
        string? defaultTimeZone,
        DefaultMockType? defaultMockType,
        bool? builtInMatchingEnabled)
    {
        // Partial update: a null argument keeps the current value, so a field can never be set
        // back to null through this method.
        if (fakerLocale != null)
            FakerLocale = fakerLocale;
        
        if (defaultTimeFormat.HasValue)
            DefaultTimeFormat = defaultTimeFormat.Value;
        
        if (defaultTimeZone != null)
            DefaultTimeZone = defaultTimeZone;
        
        if (defaultMockType.HasValue)
            DefaultMockType = defaultMockType.Value;
        
        if (builtInMatchingEnabled.HasValue)
            BuiltInMatchingEnabled = builtInMatchingEnabled.Value;
    }
}
