using System.Text.Json;
using System.Text.RegularExpressions;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Domain.Theming;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Documentation.Domain.Entities;

/// <summary>
/// Documentation container for a project. Each Project gets one Documentation.
/// Owns separate DocVersion entities, each with their own isolated tree.
/// </summary>
public class Documentation : AuditableEntity, ISoftDeletable, ITenantEntity
{
    /// <summary>Consecutive DNS verification failures before downgrading an active domain.</summary>
    public const int HealthCheckFailureThreshold = 3;

    /// <summary>Foreign key to the parent Project</summary>
    public long ProjectId { get; private set; }

    /// <summary>Foreign key to the Organization (tenant scope)</summary>
    public long OrganizationId { get; private set; }

    /// <summary>Custom domain hostname (e.g., "docs.company.com"). Null if using default subdomain.</summary>
    public string? CustomDomain { get; private set; }

    /// <summary>Whether the custom domain's DNS has been verified.</summary>
    public bool CustomDomainVerified { get; private set; }

    /// <summary>Custom domain lifecycle status (Pending → Verified → ProvisioningSsl → Active / Failed)</summary>
    public CustomDomainStatus CustomDomainStatus { get; private set; }

    /// <summary>Random token generated when the custom domain was set. Used for DNS verification.</summary>
    public string? DnsVerificationToken { get; private set; }

    /// <summary>Last DNS verification error message, if any. Null when verification is successful.</summary>
    public string? DnsVerificationError { get; private set; }

    /// <summary>Cloudflare DCV (Domain Control Validation) token, stored when SSL provisioning starts.</summary>
    public string? DcvValidationToken { get; private set; }

    /// <summary>When SSL provisioning was initiated.</summary>
    public DateTime? SslProvisioningStartedAt { get; private set; }

    /// <summary>When the custom domain was activated (Active status). Null if not yet active.</summary>
    public DateTime? CustomDomainActivatedAt { get; private set; }
    /// <summary>
    /// Set to the current UTC time by SetCustomDomain and cleared by RemoveCustomDomain. No status
    /// transition touches it, so it survives verification, failure and suspension.
    /// </summary>
    public DateTime? CustomDomainClaimedAt { get; private set; }  // Null if never claimed

    /// <summary>Portal subdomain slug (e.g., "acme"). Null if not using subdomain.</summary>
    public string? PortalSubdomain { get; private set; }

    /// <summary>When the last WAM health check was performed. Null if never checked.</summary>
    public DateTime? LastHealthCheckAt { get; private set; }

    /// <summary>Whether DNS was valid during the last health check.</summary>
    public bool? LastHealthCheckDnsValid { get; private set; }

    /// <summary>Whether SSL was valid during the last health check.</summary>
    public bool? LastHealthCheckSslValid { get; private set; }

    /// <summary>Error message from the last health check, if any.</summary>
    public string? LastHealthCheckError { get; private set; }

    /// <summary>Consecutive DNS verification failures. Reset to 0 on successful check. Used to avoid false downgrades from transient DNS issues.</summary>
    public int ConsecutiveHealthCheckFailures { get; private set; }

    /// <summary>Light-mode logo URL.</summary>
    public string? LogoUrl { get; private set; }

    /// <summary>Dark-mode logo URL.</summary>
    public string? LogoDarkUrl { get; private set; }

    /// <summary>Optional href for the header logo. Only absolute http/https URLs are kept.</summary>
    public string? LogoHref { get; private set; }

    /// <summary>Horizontal placement of the logo in the portal header: left (default) or center.</summary>
    public string LogoPosition { get; private set; } = "left";

    /// <summary>Primary brand color (hex, e.g., "#C96442")</summary>
    public string? PrimaryColor { get; private set; }

    /// <summary>Accent color for CTAs and highlights (hex)</summary>
    public string? AccentColor { get; private set; }

    /// <summary>Favicon URL for the portal</summary>
    public string? FaviconUrl { get; private set; }

    /// <summary>Custom footer text for the portal</summary>
    public string? FooterText { get; private set; }

    /// <summary>Whether the public portal is enabled</summary>
    public bool PortalEnabled { get; private set; }

    /// <summary>Portal theme preset (default "clean")</summary>
    public string Theme { get; private set; } = "clean";

    /// <summary>Custom background hex color (e.g., "#f8fafc")</summary>
    public string? BackgroundColor { get; private set; }

    /// <summary>Portal body font family CSS string</summary>
    public string? FontFamily { get; private set; }

    /// <summary>Portal code block font family CSS string</summary>
    public string? CodeFontFamily { get; private set; }

    /// <summary>Custom uploaded body font file URL.</summary>
    public string? CustomFontUrl { get; private set; }

    /// <summary>Custom uploaded code/monospace font file URL.</summary>
    public string? CustomCodeFontUrl { get; private set; }

    /// <summary>Custom heading font family CSS string.</summary>
    public string? HeadingFontFamily { get; private set; }

    /// <summary>Body font weight (clamped 100–900).</summary>
    public int? BodyFontWeight { get; private set; }

    /// <summary>Heading font weight (clamped 100–900).</summary>
    public int? HeadingFontWeight { get; private set; }

    /// <summary>Base portal body size in CSS pixels (clamped 12–22).</summary>
    public int? BaseFontSize { get; private set; }

    /// <summary>Global heading scale percent (clamped 75–150).</summary>
    public int? HeadingScalePercent { get; private set; }

    /// <summary>Whether dark mode is enabled in the portal</summary>
    public bool EnableDarkMode { get; private set; } = true;

    /// <summary>Initial portal theme when a visitor has no stored preference (system, light, dark).</summary>
    public string DefaultThemeMode { get; private set; } = "system";

    /// <summary>Whether the top navigation shows the light/dark/system mode switcher.</summary>
    public bool ShowThemeToggle { get; private set; } = true;

    /// <summary>Custom site title for portal SEO</summary>
    public string? SiteTitle { get; private set; }

    /// <summary>Custom meta/og description for portal SEO</summary>
    public string? MetaDescription { get; private set; }

    /// <summary>Custom OpenGraph image URL for portal social previews</summary>
    public string? OgImageUrl { get; private set; }

    /// <summary>Custom scripts injected into the portal head.</summary>
    public string? HeadScripts { get; private set; }

    /// <summary>Custom scripts injected into the portal body.</summary>
    public string? BodyScripts { get; private set; }

    /// <summary>Whether the search feature is enabled</summary>
    public bool EnableSearch { get; private set; } = true;

    /// <summary>Whether the API playground is enabled</summary>
    public bool EnablePlayground { get; private set; } = true;

    /// <summary>Whether code example tabs are enabled</summary>
    public bool EnableCodeExamples { get; private set; } = true;

    /// <summary>Optional runtime environment ids for the embedded API playground. Empty means none.</summary>
    public IReadOnlyList<Guid> PlaygroundEnvironmentIds { get; private set; } = Array.Empty<Guid>();

    /// <summary>Whether AI chat is enabled in the public portal.</summary>
    public bool EnableAiChat { get; private set; }

    /// <summary>Whether feedback is enabled on portal pages</summary>
    public bool EnableFeedback { get; private set; } = true;

    /// <summary>Whether the table of contents is shown in the portal</summary>
    public bool EnableTableOfContents { get; private set; } = true;

    /// <summary>Whether the "Powered by" credit is hidden in the portal.</summary>
    public bool HideQualetroBranding { get; private set; }

    /// <summary>Whether the version switcher is displayed</summary>
    public bool ShowVersionSwitcher { get; private set; } = true;

    /// <summary>Maximum number of versions visible in the switcher (null = unlimited)</summary>
    public int? VersionHistoryLimit { get; private set; }

    /// <summary>Whether deprecation information is shown in the portal.</summary>
    public bool ShowDeprecationInfo { get; private set; } = true;

    /// <summary>Optional background image URL for portal surfaces.</summary>
    public string? BackgroundImageUrl { get; private set; }

    /// <summary>Optional dark-mode background image URL.</summary>
    public string? BackgroundImageDarkUrl { get; private set; }

    /// <summary>When true, API reference pages show Previous / Next endpoint controls.</summary>
    public bool ApiPrevNext { get; private set; }

    /// <summary>API reference layout preset: standard or split.</summary>
    public string ApiReferenceLayout { get; private set; } = "standard";

    /// <summary>API navigation mode: perEndpoint, perFolder, or singlePage.</summary>
    public string ApiNavigationMode { get; private set; } = "perEndpoint";

    /// <summary>Folder landing mode: endpointOverview or folderTextOnly.</summary>
    public string FolderLandingMode { get; private set; } = "endpointOverview";

    /// <summary>Content column width: centered or full.</summary>
    public string ContentWidthMode { get; private set; } = "centered";

    /// <summary>Ambient backdrop pattern behind the content layer (none, gradient, grid, windows).</summary>
    public string BackgroundDecoration { get; private set; } = "none";

    /// <summary>Code-block syntax-highlighter theme preset (github-dark, github-light, one-dark-pro, vitesse-dark, monokai, dracula, nord, catppuccin-mocha).</summary>
    public string CodeBlockTheme { get; private set; } = "github-dark";

    /// <summary>Page eyebrow layout: section or breadcrumbs.</summary>
    public string EyebrowStyle { get; private set; } = "section";

    /// <summary>Whether "Copy page" controls are available in the portal.</summary>
    public bool EnableCopyPageMarkdown { get; private set; } = true;

    /// <summary>Whether API spec downloads are offered in the portal.</summary>
    public bool EnableDownloadApiSpec { get; private set; } = true;

    /// <summary>Whether to offer "Open in ChatGPT".</summary>
    public bool EnableOpenInChatGpt { get; private set; }

    /// <summary>Whether to offer "Open in Claude".</summary>
    public bool EnableOpenInClaude { get; private set; }

    /// <summary>Whether the portal shows full OpenAPI schema names instead of the shortened form. Defaults to false (shortened).</summary>
    public bool PortalShowFullSchemaNames { get; private set; }

    /// <summary>Version numbering scheme configured per project</summary>
    public VersionNumberingScheme VersioningScheme { get; private set; }

    /// <summary>Whether publishing a version requires explicit approval</summary>
    public bool RequireApproval { get; private set; }

    /// <summary>Comma-separated user IDs of designated approvers</summary>
    public string? ApproverUserIds { get; private set; }

    /// <summary>Comma-separated default code example languages (e.g., "csharp,javascript,python,curl")</summary>
    public string? DefaultCodeLanguages { get; private set; }

    /// <summary>Schema display name mode (full, short, stripPrefix).</summary>
    public string SchemaDisplayNames { get; private set; } = "short";

    /// <summary>Optional schema display name prefix (null when blank).</summary>
    public string? SchemaDisplayNamePrefix { get; private set; }

    /// <summary>Optional theme token JSON (<see cref="ThemeOverrideCatalog"/>). Null or empty = no override.</summary>
    public string? ThemeOverrides { get; private set; }

    /// <summary>Optional project-level custom CSS injected in the public portal (sanitized).</summary>
    public string? CustomCss { get; private set; }

    /// <summary>
    /// Backing lists behind the read-only views below. Callers get AsReadOnly wrappers, so they can
    /// read these lists but cannot add to or remove from them.
    /// </summary>
    private readonly List<DocVersion> _versions = new();
    private readonly List<PortalBuild> _portalBuilds = new();
    private readonly List<PortalDeployment> _deployments = new();

    /// <summary>DocVersions belonging to this documentation container</summary>
    public IReadOnlyCollection<DocVersion> Versions => _versions.AsReadOnly();

    /// <summary>Portal builds for this container.</summary>
    public IReadOnlyCollection<PortalBuild> PortalBuilds => _portalBuilds.AsReadOnly();

    /// <summary>Portal deployments for this container.</summary>
    public IReadOnlyCollection<PortalDeployment> Deployments => _deployments.AsReadOnly();

    /// <summary>
    /// Parameterless constructor for materialization only. New containers should come from Create
    /// so the defaults there apply.
    /// </summary>
    private Documentation() { }

    /// <summary>
    /// Creates a new Documentation container for a project.
    /// </summary>
    public static Documentation Create(long projectId, long organizationId)
    {
        // Starts with no custom domain, the portal off and Simple versioning. The toggles repeat
        // the property initializers, so the two must be changed together to stay consistent.
        return new Documentation
        {
            ProjectId = projectId,
            OrganizationId = organizationId,
            CustomDomainVerified = false,
            CustomDomainStatus = CustomDomainStatus.None,
            VersioningScheme = VersionNumberingScheme.Simple,
            RequireApproval = false,
            PortalEnabled = false,
            Theme = "clean",
            EnableDarkMode = true,
            EnableSearch = true,
            EnablePlayground = true,
            EnableCodeExamples = true,
            EnableAiChat = false,
            EnableFeedback = true,
            EnableTableOfContents = true,
            HideQualetroBranding = false,
            ShowVersionSwitcher = true,
            VersionHistoryLimit = null,
            ShowDeprecationInfo = true,
            ApiReferenceLayout = "standard",
            EnableCopyPageMarkdown = true,
            EnableDownloadApiSpec = true,
            EnableOpenInChatGpt = false,
            EnableOpenInClaude = false
        };
    }

    /// <summary>Updates branding settings for this documentation portal</summary>
    public void UpdateBranding(string? logoUrl, string? primaryColor, string? accentColor, string? faviconUrl, string? footerText)
    {
        // Replaces all five values together. A null argument clears that field rather than keeping
        // the old value. LogoUrl and FaviconUrl can also be set on their own through the Set
        // methods below.
        LogoUrl = logoUrl;
        PrimaryColor = primaryColor;
        AccentColor = accentColor;
        FaviconUrl = faviconUrl;
        FooterText = footerText;
    }

    /// <summary>Updates portal appearance settings that affect the public docs-style layout.</summary>
    public void UpdateAppearance(
        string theme,
        string? backgroundColor,
        string? fontFamily,
        string? codeFontFamily,
        bool enableDarkMode,
        string apiReferenceLayout = "standard",
        string contentWidthMode = "centered",
        string? headingFontFamily = null,
        int? bodyFontWeight = null,
        int? headingFontWeight = null,
        int? baseFontSize = null,
        int? headingScalePercent = null,
        string defaultThemeMode = "system",
        string apiNavigationMode = "perEndpoint",
        bool apiPrevNext = false,
        string folderLandingMode = "endpointOverview",
        string backgroundDecoration = "none",
        string codeBlockTheme = "github-dark",
        string? logoHref = null,
        string eyebrowStyle = "section",
        bool showThemeToggle = true,
        string logoPosition = "left")
    {
        // Theme is not checked against a list. Only "anthropic", in any casing, is mapped to
        // "clay"; every other value is stored as given.
        Theme = NormalizeTheme(theme);
        BackgroundColor = backgroundColor;
        FontFamily = fontFamily;
        CodeFontFamily = codeFontFamily;
        EnableDarkMode = enableDarkMode;
        // Whitelisted values are compared case-sensitively, and anything unknown falls back to the
        // default. For example, "Dark" becomes "system". The same rule applies to the other string
        // settings below.
        DefaultThemeMode = defaultThemeMode is "system" or "light" or "dark" ? defaultThemeMode : "system";
        ShowThemeToggle = showThemeToggle;
        ApiReferenceLayout = NormalizeApiReferenceLayout(apiReferenceLayout);
        ContentWidthMode = contentWidthMode is "centered" or "full" ? contentWidthMode : "centered";
        HeadingFontFamily = headingFontFamily;
        BodyFontWeight = ClampFontWeight(bodyFontWeight);
        HeadingFontWeight = ClampFontWeight(headingFontWeight);
        // Null leaves the size unset; any other value is clamped. For example, 10 becomes 12 and
        // 30 becomes 22.
        BaseFontSize = baseFontSize is null
            ? null
            : Math.Clamp(baseFontSize.Value, 12, 22);
        // Null leaves the scale unset; otherwise it is clamped. For example, 200 becomes 150 and
        // 50 becomes 75.
        HeadingScalePercent = headingScalePercent is null
            ? null
            : Math.Clamp(headingScalePercent.Value, 75, 150);
        // "nestedFolders" is translated to "perFolder" so stored values stay within the three
        // modes. Unknown values become "perEndpoint".
        ApiNavigationMode = apiNavigationMode switch
        {
            "perEndpoint" or "perFolder" or "singlePage" => apiNavigationMode,
            // Legacy value — map to the closest tree-style mode.
            "nestedFolders" => "perFolder",
            _ => "perEndpoint",
        };
        ApiPrevNext = apiPrevNext;
        FolderLandingMode = folderLandingMode is "endpointOverview" or "folderTextOnly" ? folderLandingMode : "endpointOverview";
        BackgroundDecoration = backgroundDecoration is "none" or "gradient" or "grid" or "windows" ? backgroundDecoration : "none";
        // Only these eight presets are kept, matched exactly. Any other name becomes
        // "github-dark".
        CodeBlockTheme = codeBlockTheme is "github-dark" or "github-light"
            or "one-dark-pro" or "vitesse-dark" or "monokai"
            or "dracula" or "nord" or "catppuccin-mocha"
                ? codeBlockTheme
                : "github-dark";
        // Replaced on every call, so omitting logoHref clears any link that was stored before.
        LogoHref = SanitizeLogoHref(logoHref);
        EyebrowStyle = eyebrowStyle is "section" or "breadcrumbs" ? eyebrowStyle : "section";
        LogoPosition = logoPosition is "left" or "center" ? logoPosition : "left";
    }

    private static string? SanitizeLogoHref(string? logoHref)
    {
        if (string.IsNullOrWhiteSpace(logoHref)) return null;
        return Uri.TryCreate(logoHref.Trim(), UriKind.Absolute, out var uri)
               && uri.Scheme is "http" or "https"
                ? logoHref.Trim()
                : null;
    }

    /// <summary>
    /// Null means no weight set. Other values are clamped, so 50 becomes 100 and 1000 becomes 900.
    /// </summary>
    private static int? ClampFontWeight(int? weight) =>
        weight is null ? null : Math.Clamp(weight.Value, 100, 900);

    /// <summary>Maps the retired anthropic theme token to clay.</summary>
    private static string NormalizeTheme(string theme) =>
        string.Equals(theme, "anthropic", StringComparison.OrdinalIgnoreCase) ? "clay" : theme;

    /// <summary>Maps retired api_reference_layout "stripe" alias to split.</summary>
    private static string NormalizeApiReferenceLayout(string apiReferenceLayout) =>
        apiReferenceLayout switch
        {
            "standard" or "split" => apiReferenceLayout,
            "stripe" => "split",
            _ => "standard",
        };

    /// <summary>Replaces theme overrides JSON after sanitization through <see cref="ThemeOverrideCatalog"/>.</summary>
    public void UpdateThemeOverrides(string? themeOverridesJson)
    {
        // Whatever ThemeOverrideCatalog.Sanitize returns is stored unchanged, including null.
        ThemeOverrides = ThemeOverrideCatalog.Sanitize(themeOverridesJson);
    }

    /// <summary>Sets a custom uploaded font file URL.</summary>
    public void SetCustomFontUrl(string? customFontUrl)
    {
        CustomFontUrl = customFontUrl;
    }

    /// <summary>Sets a custom uploaded code/monospace font file URL.</summary>
    public void SetCustomCodeFontUrl(string? customCodeFontUrl)
    {
        CustomCodeFontUrl = customCodeFontUrl;
    }

    /// <summary>Sets the light-mode logo URL.</summary>
    public void SetLogoUrl(string? logoUrl)
    {
        LogoUrl = logoUrl;
    }

    /// <summary>Sets the dark-mode logo URL.</summary>
    public void SetLogoDarkUrl(string? logoDarkUrl)
    {
        LogoDarkUrl = logoDarkUrl;
    }

    /// <summary>Sets the favicon URL.</summary>
    public void SetFaviconUrl(string? faviconUrl)
    {
        FaviconUrl = faviconUrl;
    }

    /// <summary>Sets the OpenGraph image URL.</summary>
    public void SetOgImageUrl(string? ogImageUrl)
    {
        OgImageUrl = ogImageUrl;
    }

    /// <summary>Sets the background image URL.</summary>
    public void SetBackgroundImageUrl(string? backgroundImageUrl)
    {
        BackgroundImageUrl = backgroundImageUrl;
    }

    /// <summary>Sets the dark-mode background image URL.</summary>
    public void SetBackgroundImageDarkUrl(string? backgroundImageDarkUrl)
    {
        BackgroundImageDarkUrl = backgroundImageDarkUrl;
    }

    /// <summary>Updates the portal settings</summary>
    public void UpdateSettings(VersionNumberingScheme versioningScheme, bool requireApproval, string? approverUserIds, string? defaultCodeLanguages, string schemaDisplayNames = "short", string? schemaDisplayNamePrefix = null)
    {
        VersioningScheme = versioningScheme;
        RequireApproval = requireApproval;
        ApproverUserIds = approverUserIds;
        DefaultCodeLanguages = defaultCodeLanguages;
        // An unknown mode falls back to "short", matched case-sensitively.
        SchemaDisplayNames = schemaDisplayNames is "full" or "short" or "stripPrefix" ? schemaDisplayNames : "short";
        // A blank or whitespace-only prefix is stored as null. Any other prefix is trimmed.
        SchemaDisplayNamePrefix = string.IsNullOrWhiteSpace(schemaDisplayNamePrefix) ? null : schemaDisplayNamePrefix.Trim();
    }

    /// <summary>Sets the custom domain hostname and generates a new DNS verification token</summary>
    public void SetCustomDomain(string domain)
    {
        // An empty value is rejected so clearing the domain always goes through
        // RemoveCustomDomain, which also resets the related state.
        if (string.IsNullOrWhiteSpace(domain))
            throw new ArgumentException("Domain cannot be empty. Use RemoveCustomDomain() to clear.", nameof(domain));
        // Normalized so that lookups and comparisons see a single form. For example, "
        // Docs.Example.com " is stored as "docs.example.com".
        CustomDomain = domain.Trim().ToLowerInvariant();
        CustomDomainVerified = false;
        // Any earlier state, even Active, restarts at PendingVerification. Setting the same domain
        // again also restarts the whole lifecycle.
        CustomDomainStatus = CustomDomainStatus.PendingVerification;
        // A fresh token is issued on every call, so a DNS record made for an earlier token no
        // longer matches. Format "N" gives 32 hex digits with no hyphens.
        DnsVerificationToken = Guid.NewGuid().ToString("N");
        DnsVerificationError = null;
        DcvValidationToken = null;
        SslProvisioningStartedAt = null;
        CustomDomainActivatedAt = null;
        CustomDomainClaimedAt = DateTime.UtcNow;
        // The health-check failure count restarts with each new domain, so earlier failures do not
        // count toward a downgrade.
        ConsecutiveHealthCheckFailures = 0;
    }

    /// <summary>Clears the custom domain and resets verification state</summary>
    public void RemoveCustomDomain()
    {
        // Resets every domain field to its state right after Create. Works from any status.
        CustomDomain = null;
        CustomDomainVerified = false;
        CustomDomainStatus = CustomDomainStatus.None;
        DnsVerificationToken = null;
        DnsVerificationError = null;
        DcvValidationToken = null;
        SslProvisioningStartedAt = null;
        CustomDomainActivatedAt = null;
        CustomDomainClaimedAt = null;
        ConsecutiveHealthCheckFailures = 0;
    }

    /// <summary>Sets the portal subdomain slug</summary>
    public void SetPortalSubdomain(string subdomain)
    {
        // An empty value is rejected; ClearPortalSubdomain is the only way to clear the slug.
        if (string.IsNullOrWhiteSpace(subdomain))
            throw new ArgumentException("Subdomain cannot be empty. Use ClearPortalSubdomain() to clear.", nameof(subdomain));
        // Stored trimmed and lower-cased. Uniqueness across containers is not checked here.
        PortalSubdomain = subdomain.Trim().ToLowerInvariant();
    }

    /// <summary>Clears the portal subdomain</summary>
    public void ClearPortalSubdomain()
    {
        PortalSubdomain = null;
    }

    /// <summary>Marks the custom domain DNS as verified</summary>
    public void MarkDnsVerified()
    {
        // Failed is accepted as well as PendingVerification so a failed domain can be verified
        // again without being set anew.
        if (CustomDomainStatus != CustomDomainStatus.PendingVerification
            && CustomDomainStatus != CustomDomainStatus.Failed)
        {
            throw new InvalidOperationException(
                $"Cannot verify domain in status '{CustomDomainStatus}'. Expected PendingVerification or Failed.");
        }

        // The verified flag is set here; among the custom-domain methods, only SetCustomDomain and
        // RemoveCustomDomain reset it to false.
        CustomDomainVerified = true;
        CustomDomainStatus = CustomDomainStatus.Verified;
        DnsVerificationError = null;
    }

    /// <summary>Transitions to SSL provisioning state. Stores Cloudflare DCV token and start timestamp.</summary>
    public void StartSslProvisioning(string? dcvValidationToken = null)
    {
        // SSL can only start after DNS verification. Calling it from any other state throws and
        // changes nothing.
        if (CustomDomainStatus != CustomDomainStatus.Verified)
        {
            throw new InvalidOperationException(
                $"Cannot start SSL provisioning in status '{CustomDomainStatus}'. Domain must be Verified first.");
        }

        CustomDomainStatus = CustomDomainStatus.ProvisioningSsl;
        SslProvisioningStartedAt = DateTime.UtcNow;
        // A null token is allowed and overwrites any token stored before.
        DcvValidationToken = dcvValidationToken;
    }

    /// <summary>Marks custom domain as fully active — DNS verified + SSL provisioned</summary>
    public void ActivateCustomDomain()
    {
        // The only way into Active is from ProvisioningSsl, reached through StartSslProvisioning
        // or ReactivateCustomDomain.
        if (CustomDomainStatus != CustomDomainStatus.ProvisioningSsl)
        {
            throw new InvalidOperationException(
                $"Cannot activate domain in status '{CustomDomainStatus}'. Expected ProvisioningSsl.");
        }

        // The activation time is overwritten on each activation, including after a reactivation.
        CustomDomainStatus = CustomDomainStatus.Active;
        CustomDomainActivatedAt = DateTime.UtcNow;
    }

    /// <summary>Marks the custom domain as failed with an error message</summary>
    public void FailCustomDomain(string error)
    {
        // Has no status guard, so any state, even None, can become Failed. CustomDomainVerified is
        // left as it was.
        DnsVerificationError = error;
        CustomDomainStatus = CustomDomainStatus.Failed;
    }

    /// <summary>Records the result of a WAM health check on this custom domain.</summary>
    public void RecordHealthCheck(bool dnsValid, bool sslValid, string? error)
    {
        // The last-check fields are overwritten on every call, whatever the domain status.
        LastHealthCheckAt = DateTime.UtcNow;
        LastHealthCheckDnsValid = dnsValid;
        LastHealthCheckSslValid = sslValid;
        LastHealthCheckError = error;

        // Only DNS validity drives the counter and the downgrade. The sslValid result is recorded
        // but never changes the status.
        if (dnsValid)
        {
            // Successful check — reset failure counter
            ConsecutiveHealthCheckFailures = 0;
        }
        else
        {
            // The counter grows on every DNS failure in any status, but only an Active domain is
            // downgraded. For example: Active, failures 1 and 2 leave it Active, and failure 3
            // moves it to Failed. The counter keeps counting past the threshold until a passing
            // check, SetCustomDomain or RemoveCustomDomain resets it.
            ConsecutiveHealthCheckFailures++;
            // Don't downgrade on first failure — DNS issues are often transient.
            // Only downgrade after 3 consecutive failures.
            if (CustomDomainStatus == CustomDomainStatus.Active && ConsecutiveHealthCheckFailures >= HealthCheckFailureThreshold)
            {
                CustomDomainStatus = CustomDomainStatus.Failed;
                // When the check gives no error text, a default message is used so
                // DnsVerificationError is never null after a downgrade.
                DnsVerificationError = error ?? "DNS verification failed during health check.";
            }
        }
    }

    /// <summary>Suspends a custom domain — transitions from Active or ProvisioningSsl to Suspended. Preserves settings for future reactivation.</summary>
    public void SuspendCustomDomain()
    {
        // Only a domain that is serving, or on its way to serving, can be suspended. Other states
        // throw.
        if (CustomDomainStatus != CustomDomainStatus.Active && CustomDomainStatus != CustomDomainStatus.ProvisioningSsl)
        {
            throw new InvalidOperationException(
                $"Cannot suspend domain in status '{CustomDomainStatus}'. Expected Active or ProvisioningSsl.");
        }
        // Only the status changes. The domain, tokens and timestamps are kept for
        // ReactivateCustomDomain.
        CustomDomainStatus = CustomDomainStatus.Suspended;
    }


    /// <summary>Reactivates a suspended domain — transitions from Suspended to ProvisioningSsl.</summary>
    public void ReactivateCustomDomain()
    {
        // Only Suspended can be reactivated. Other states throw.
        if (CustomDomainStatus != CustomDomainStatus.Suspended)
        {
            throw new InvalidOperationException(
                $"Cannot reactivate domain in status '{CustomDomainStatus}'. Expected Suspended.");
        }
        // Goes back through SSL provisioning rather than straight to Active, so
        // ActivateCustomDomain is needed again. The start time is reset, and the stored DCV token
        // is kept.
        CustomDomainStatus = CustomDomainStatus.ProvisioningSsl;
        SslProvisioningStartedAt = DateTime.UtcNow;
    }

    /// <summary>Clears the hide-credit setting so the "Powered by" credit is shown again.</summary>
    public void ClearHideQualetroBranding()
    {
        // Only sets the flag to false. Nothing in this class checks plan or entitlement.
        HideQualetroBranding = false;
    }

    /// <summary>Updates the public portal appearance, content controls, SEO, and advanced customization settings.</summary>
    public void UpdatePortalSettings(
        bool portalEnabled,
        string theme,
        string? backgroundColor,
        string? fontFamily,
        string? codeFontFamily,
        string? siteTitle,
        string? metaDescription,
        string? ogImageUrl,
        string? headScripts,
        string? bodyScripts,
        bool enableDarkMode,
        bool enableSearch,
        bool enablePlayground,
        bool enableCodeExamples,
        bool enableAiChat,
        bool enableFeedback,
        bool enableTableOfContents,
        bool hideQualetroBranding,
        bool showVersionSwitcher,
        int? versionHistoryLimit,
        string apiReferenceLayout,
        string? customCss,
        bool showDeprecationInfo,
        bool enableCopyPageMarkdown = true,
        bool enableDownloadApiSpec = true,
        bool enableOpenInChatGpt = false,
        bool enableOpenInClaude = false,
        bool portalShowFullSchemaNames = false,
        IReadOnlyList<Guid>? playgroundEnvironmentIds = null)
    {
        // Every setting here is overwritten on each call, so callers must pass current values for
        // anything they mean to keep. Optional parameters fall back to their defaults, not to the
        // stored values.
        PortalEnabled = portalEnabled;
        Theme = NormalizeTheme(theme);
        BackgroundColor = backgroundColor;
        FontFamily = fontFamily;
        CodeFontFamily = codeFontFamily;
        SiteTitle = siteTitle;
        MetaDescription = metaDescription;
        OgImageUrl = ogImageUrl;
        HeadScripts = headScripts;
        BodyScripts = bodyScripts;
        EnableDarkMode = enableDarkMode;
        EnableSearch = enableSearch;
        EnablePlayground = enablePlayground;
        EnableCodeExamples = enableCodeExamples;
        EnableAiChat = enableAiChat;
        EnableFeedback = enableFeedback;
        EnableTableOfContents = enableTableOfContents;
        HideQualetroBranding = hideQualetroBranding;
        ShowVersionSwitcher = showVersionSwitcher;
        // Zero or a negative limit is stored as null, which means unlimited. For example, 0
        // becomes null and 5 stays 5.
        VersionHistoryLimit = versionHistoryLimit is > 0 ? versionHistoryLimit : null;
        ShowDeprecationInfo = showDeprecationInfo;
        ApiReferenceLayout = NormalizeApiReferenceLayout(apiReferenceLayout);
        CustomCss = SanitizeCss(customCss);
        EnableCopyPageMarkdown = enableCopyPageMarkdown;
        EnableDownloadApiSpec = enableDownloadApiSpec;
        EnableOpenInChatGpt = enableOpenInChatGpt;
        EnableOpenInClaude = enableOpenInClaude;
        PortalShowFullSchemaNames = portalShowFullSchemaNames;
        // Null is stored as an empty list, so the property is never null.
        PlaygroundEnvironmentIds = playgroundEnvironmentIds ?? Array.Empty<Guid>();
    }

    /// <summary>
    /// Blank input is stored as null. Any other input is length-capped, then these tag and keyword
    /// patterns are removed or commented out, matched case-insensitively.
    /// </summary>
    private static string? SanitizeCss(string? css)
    {
        if (string.IsNullOrWhiteSpace(css)) return null;
        // Basic sanitization: remove </style> and any script tags
        const int MaxCssLength = 50000;
        // Truncation runs before the regexes, which bounds their work. The inserted marker text
        // can make the result slightly longer than 50000 characters.
        if (css.Length > MaxCssLength) css = css[..MaxCssLength];
        string previous;
        do
        {
            previous = css;
            css = Regex.Replace(css, @"</\s*style\s*>", "", RegexOptions.IgnoreCase);
            css = Regex.Replace(css, @"</\s*script\s*>", "", RegexOptions.IgnoreCase);
            css = Regex.Replace(css, @"<\s*script[^>]*>", "", RegexOptions.IgnoreCase);
        } while (css != previous);
        css = Regex.Replace(css, @"@import\s+", "/* @import disabled */ ", RegexOptions.IgnoreCase);
        css = Regex.Replace(css, @"expression\s*\(", "/* expression disabled */ (", RegexOptions.IgnoreCase);
        css = Regex.Replace(css, @"javascript\s*:", "/* javascript disabled */", RegexOptions.IgnoreCase);
        // Input made up only of removed tags becomes empty, so it is stored as null rather than as
        // an empty string.
        return string.IsNullOrWhiteSpace(css) ? null : css;
    }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    /// <summary>Soft delete the entire documentation container</summary>
    public void Delete(long? deletedBy = null)
    {

        // There is no guard against repeat calls; a second call overwrites DeletedAt and
        // DeletedBy. Child versions are not deleted here.
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
