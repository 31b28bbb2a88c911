using System.Reflection;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Mcp;

/// <summary>
/// One MCP toolset: a coherent group of tools backed by a single service class
/// (e.g. testing → test suite/case/run tools). Tool classes marked
/// [McpServerToolType] are mapped to one by class name so tools/list tokens are spent on demand.
/// <see cref="IsCore"/>: core toolsets are always visible (project context,
/// navigation, spec + endpoint CRUD); all others start hidden and are unlocked
/// per session via the enable_toolsets tool.
/// </summary>
public sealed record ToolsetInfo(string DisplayName, string Slug, string Description, bool IsCore);

/// <summary>
/// Toolset taxonomy and tool→slug resolution for toolset-scoped MCP tool exposure.
/// Slugs are stable identifiers (CLI, URLs, docs); display names are presentation.
/// </summary>
public static class McpToolsets
{
    /// <summary>Tool class name → toolset.</summary>
    public static IReadOnlyDictionary<string, ToolsetInfo> ByClassName { get; } = new Dictionary<string, ToolsetInfo>(StringComparer.Ordinal)
    {
        ["ApiDesignInsightTools"] = new("Promotions, Sync & Audit", "api-design-insight", "Promotion history, artifact sync reviews and the audit log of a spec.", IsCore: false),
        ["ApiSpecTools"] = new("API Specifications", "api-specs", "Create, read, update and delete API specifications.", IsCore: true),
        ["AuthTools"] = new("Auth Configuration", "auth", "Auth configurations for test environments (org defaults and per-environment).", IsCore: false),
        ["BillingTools"] = new("Plan & Usage (read-only)", "billing", "Read-only plan, usage limits, credit balance and trial status.", IsCore: false),
        ["BranchTools"] = new("Branches & Merge Requests", "branches", "Spec branches, clones and merge requests.", IsCore: false),
        ["ComponentTools"] = new("Reusable Components", "components", "Reusable parameter, response and security-scheme components.", IsCore: false),
        ["ContextTools"] = new("Context & Session", "context", "Session context, organizations, projects and toolset management.", IsCore: true),
        ["DeprecationTools"] = new("Deprecation", "deprecation", "Deprecation lifecycle for endpoints, schemas and versions.", IsCore: false),
        ["DocumentationTools"] = new("Documentation", "documentation", "Doc hub pages, tree, versions, snapshots and snippets.", IsCore: false),
        ["EndpointTools"] = new("Endpoints", "endpoints", "Endpoints with parameters, request bodies, responses and security.", IsCore: true),
        ["FolderTools"] = new("Folders", "folders", "Folders that organize endpoints within a spec.", IsCore: false),
        ["GovernanceTools"] = new("Governance", "governance", "Spec validation, score weights, custom rules and severities.", IsCore: false),
        ["HeaderComponentTools"] = new("Header Components", "header-components", "Reusable header components on org, project and spec level.", IsCore: false),
        ["HeaderPolicyTools"] = new("Header Policies", "header-policies", "Header policies on org, project and spec level.", IsCore: false),
        ["IdentityTools"] = new("Organization & Access (read-only)", "identity", "Read-only members, teams, custom roles and effective permissions.", IsCore: false),
        ["MockServerTools"] = new("Mock Server", "mock-server", "Mock server rules, responses, smart matching and org defaults.", IsCore: false),
        ["MonitoringTools"] = new("Monitoring", "monitoring", "Monitors, checks, alert policies, incidents and maintenance windows.", IsCore: false),
        ["NavigationTools"] = new("Navigation & Search", "navigation", "Project dashboard and cross-entity search.", IsCore: true),
        ["NotificationTools"] = new("Notifications & Webhooks", "notifications", "Notifications, notification preferences and webhooks.", IsCore: false),
        ["PortalAdminTools"] = new("Portal Administration", "portal-admin", "Portal branding, custom domains and build management.", IsCore: false),
        ["PortalDocsTools"] = new("Portal Docs Search", "portal-docs", "Search across published portal docs.", IsCore: false),
        ["ProjectTools"] = new("Projects & Environments", "projects", "Projects and their environments.", IsCore: true),
        ["RequestBodyComponentTools"] = new("Request Body Components", "request-body-components", "Reusable request body components.", IsCore: false),
        ["SchemaTools"] = new("Schemas", "schemas", "Schemas within a spec.", IsCore: false),
        ["SecurityTools"] = new("Security", "security", "Security scans, findings, scan profiles and personas.", IsCore: false),
        ["StyleGuideTools"] = new("Style Guide & Governance", "style-guide", "Style guide rules and naming conventions.", IsCore: false),
        ["SharedLibraryTools"] = new("Shared Library", "shared-library", "Shared schema library on project and org level.", IsCore: false),
        ["TagTools"] = new("Tags", "tags", "Endpoint tags: create, assign, reorder and bulk update.", IsCore: false),
        ["TestingTools"] = new("Testing", "testing", "Test suites, cases, runs, fixtures, seeds, snapshots and schedules.", IsCore: false),
        ["VariableTools"] = new("Variables", "variables", "Org and project variables (secret values are never readable).", IsCore: false),
        ["VersionTools"] = new("Versions", "versions", "Spec versions: lifecycle, publishing, promotion and environment pins.", IsCore: false),
    };

    /// <summary>Core toolset slugs — always visible, no enable_toolsets call needed.</summary>
    public static IReadOnlyCollection<string> CoreSlugs { get; } = ByClassName.Values
        .Where(t => t.IsCore).Select(t => t.Slug).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Used only to validate enable_toolsets input. It includes core slugs, so naming a core
    /// toolset is accepted, though it is already visible.
    /// </summary>
    private static readonly IReadOnlySet<string> _allSlugs = ByClassName.Values
        .Select(t => t.Slug).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Reflection runs once, on first access. The default Lazy mode makes concurrent first callers
    /// share one build.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> _toolToSlug = new(BuildToolToSlugMap);

    /// <summary>MCP tool name → toolset slug, built once from tool attribute metadata.</summary>
    public static IReadOnlyDictionary<string, string> ToolToSlug => _toolToSlug.Value;

    /// <summary>
    /// Scans only this assembly. A type needs [McpServerToolType] and a class name listed in
    /// ByClassName. Tools from any other class stay out of the map, so IsVisible always shows them.
    /// </summary>
    private static Dictionary<string, string> BuildToolToSlugMap()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var type in typeof(McpToolsets).Assembly.GetTypes())
        {
            if (type.GetCustomAttribute<McpServerToolTypeAttribute>() is null) continue;

            if (!ByClassName.TryGetValue(type.Name, out var toolset)) continue;

            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
            {
                // Tools without an explicit Name are skipped. If two methods share a name, the
                // last one scanned wins.
                if (method.GetCustomAttribute<McpServerToolAttribute>() is { Name: not null } attr)
                    map[attr.Name] = toolset.Slug;
            }
        }
        return map;
    }

    private static readonly Lazy<Dictionary<string, string[]>> _toolPermissions = new(BuildToolPermissionMap);

    /// <summary>MCP tool name → required identity permissions, built from the tool
    /// attribute metadata. Tools without the attribute are absent (callable).</summary>
    public static IReadOnlyDictionary<string, string[]> ToolPermissions => _toolPermissions.Value;

    /// <summary>
    /// Unlike the slug map, this scans every type in the assembly. A tool's permissions apply even
    /// when its class has no toolset entry.
    /// </summary>
    private static Dictionary<string, string[]> BuildToolPermissionMap()
    {
        var map = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (var type in typeof(McpToolsets).Assembly.GetTypes())
        {
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
            {
                // Only named MCP tools can carry permissions. A RequireMcpPermission on any other
                // method is ignored.
                if (method.GetCustomAttribute<McpServerToolAttribute>() is not { Name: not null } attr) continue;
                if (method.GetCustomAttribute<RequireMcpPermissionAttribute>() is { } req)
                    map[attr.Name] = req.Permissions;
            }
        }
        return map;
    }

    /// <summary>
    /// True when every permission the tool requires is present in the API key's
    /// scopes. Used to pre-filter the tool list so assistants never see tools
    /// that would only fail on invocation. Tools without the attribute are
    /// callable by any authenticated key (backward compatible).
    /// </summary>
    public static bool ScopesAllow(IReadOnlyList<ApiKeyScopeDto> scopes, string toolName) =>
        PermissionsAllow(scopes.Select(s => s.Permission).ToHashSet(StringComparer.Ordinal), toolName);

    /// <summary>
    /// True when every permission the tool requires is present in the given set.
    /// Used both for API-key scopes and for role-derived effective permissions.
    /// </summary>
    public static bool PermissionsAllow(IReadOnlySet<string> permissions, string toolName)
    {
        // Both an unlisted tool and an empty permission list mean no requirement.
        if (!ToolPermissions.TryGetValue(toolName, out var required) || required.Length == 0)
            return true;
        // Every permission is required. If a tool needs {a, b} and the caller holds only {a}, the
        // result is false.
        return required.All(permissions.Contains);
    }

    /// <summary>
    /// True when the tool's toolset is visible in the session: core toolsets are
    /// always visible; other toolsets only after being enabled via
    /// <c>enable_toolsets</c>. Tools without toolset metadata (e.g. the dynamic MCP
    /// endpoint tools) are always visible.
    /// </summary>
    public static bool IsVisible(string toolName, McpSessionContext? session)
    {
        // Tools with no toolset mapping are always visible.
        if (!ToolToSlug.TryGetValue(toolName, out var slug)) return true;
        // With no session, only core toolsets are visible.
        return CoreSlugs.Contains(slug) || (session?.IsToolsetEnabled(slug) ?? false);
    }

    /// <summary>
    /// Parse a comma-separated slug list (as accepted by enable_toolsets). Throws
    /// with the full valid-slug list on empty or unknown input so the assistant can
    /// self-correct.
    /// </summary>
    public static IReadOnlyList<string> ParseSlugs(string? names)
    {
        // For example, " Testing, mock-server,,testing " becomes testing and mock-server: entries
        // are trimmed, blanks dropped, case folded and repeats removed.
        var slugs = (names ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Null, empty or separator-only input (such as " , ") ends up with no slugs and throws.
        if (slugs.Count == 0)
            throw new McpContextException(
                "No toolset names given. Pass a comma-separated list, e.g. 'testing,mock-server'. " +
                $"Valid toolsets: {string.Join(", ", _allSlugs.Order(StringComparer.Ordinal))}.");

        // Every unknown name is reported in one error rather than stopping at the first.
        var unknown = slugs.Where(s => !_allSlugs.Contains(s)).ToList();
        if (unknown.Count > 0)
            throw new McpContextException(
                $"Unknown toolset{(unknown.Count > 1 ? "s" : "")} '{string.Join("', '", unknown)}'. " +
                $"Valid toolsets: {string.Join(", ", _allSlugs.Order(StringComparer.Ordinal))}.");

        // The result is lowercased and free of duplicates, so it can go straight to
        // EnableToolsets.
        return slugs;
    }
}

/// <summary>
/// Declares the exact API-key permissions an MCP tool requires. Replaces
/// fragile namespace/prefix inference (Declared-over-Inferred).
/// Multiple permissions = all required (AND).
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class RequireMcpPermissionAttribute(params string[] permissions) : Attribute
{
    /// <summary>Permission constants from <c>Qualetro.Shared.Authorization.ApiKeyScopes</c>.</summary>
    public string[] Permissions { get; } = permissions;
}
