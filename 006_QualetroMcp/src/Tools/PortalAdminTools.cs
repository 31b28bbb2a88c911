/*
 * Exposes MCP tools that let a client administer one documentation's public portal: settings and
 * appearance, branding, subdomain, deployed versions, previews, custom domains, builds, analytics
 * and visitor feedback. Every tool resolves the session, requires a project context, takes the
 * project id from the session and parses the documentation id before sending MediatR commands or
 * queries. Each tool then projects the result into an anonymous object and serializes it with
 * Json. The three update actions do a read-modify-write: ParseValues checks the caller's JSON
 * object against an allow-list, the current state is fetched, and the typed getters merge each key
 * over it so one full command can be sent. Bad input is reported as McpContextException so the
 * caller sees a readable message.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Documentation.Application.Commands.CheckDomainHealth;
using Qualetro.Modules.Documentation.Application.Commands.PreviewPortal;
using Qualetro.Modules.Documentation.Application.Commands.ProvisionCustomDomainSsl;
using Qualetro.Modules.Documentation.Application.Commands.RemoveCustomDomain;
using Qualetro.Modules.Documentation.Application.Commands.SetCustomDomain;
using Qualetro.Modules.Documentation.Application.Commands.SetDefaultPortalVersion;
using Qualetro.Modules.Documentation.Application.Commands.SetPortalSubdomain;
using Qualetro.Modules.Documentation.Application.Commands.UndeployPortalVersion;
using Qualetro.Modules.Documentation.Application.Commands.UnpublishPortal;
using Qualetro.Modules.Documentation.Application.Commands.UpdateDocVersionVisibility;
using Qualetro.Modules.Documentation.Application.Commands.UpdatePortalAppearance;
using Qualetro.Modules.Documentation.Application.Commands.UpdatePortalBranding;
using Qualetro.Modules.Documentation.Application.Commands.UpdatePortalSettings;
using Qualetro.Modules.Documentation.Application.Commands.VerifyCustomDomain;
using Qualetro.Modules.Documentation.Application.Queries.CheckCustomDomainStatus;
using Qualetro.Modules.Documentation.Application.Queries.GetAnalyticsSummary;
using Qualetro.Modules.Documentation.Application.Queries.GetFeedbackSummary;
using Qualetro.Modules.Documentation.Application.Queries.GetDomainHealth;
using Qualetro.Modules.Documentation.Application.Queries.GetPageFeedback;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalAppearance;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalBuild;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalBuilds;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalDeployments;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalPreview;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalSettings;
using Qualetro.Modules.Documentation.Application.Queries.GetDocumentations;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.Enums;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// Portal and custom-domain administration for the <b>public documentation portal</b> —
/// the customer-facing portal with its theme, branding, search and a custom domain.
/// </summary>
[McpServerToolType]
public class PortalAdminTools
{
    /// <summary>Keys accepted in the values object of 'update_settings', so a typo is rejected instead of silently ignored.</summary>
    private static readonly string[] SettingsKeys =
    [
        "portalEnabled", "siteTitle", "metaDescription", "ogImageUrl", "headScripts",
        "bodyScripts", "enableSearch", "enablePlayground", "enableCodeExamples",
        "enableAiChat", "enableFeedback", "enableTableOfContents", "hideQualetroBranding",
        "showVersionSwitcher", "versionHistoryLimit", "customCss",
        "showDeprecationInfo", "enableCopyPageMarkdown", "enableDownloadApiSpec",
        "enableOpenInChatGpt", "enableOpenInClaude", "showFullyQualifiedSchemaNames",
        "playgroundEnvironmentIds"
    ];

    /// <summary>
    /// Allow-list for 'update_appearance', checked case-insensitively by ParseValues; each entry
    /// must also be read by UpdateAppearance, or a key that passes validation would be silently
    /// dropped.
    /// </summary>
    private static readonly string[] AppearanceKeys =
    [
        "theme", "primaryColor", "accentColor", "backgroundColor", "fontFamily",
        "codeFontFamily", "enableDarkMode", "apiReferenceLayout", "contentWidthMode",
        "headingFontFamily", "bodyFontWeight", "headingFontWeight", "baseFontSize",
        "headingScalePercent", "defaultThemeMode", "apiNavigationMode", "apiPrevNext",
        "folderLandingMode", "themeOverridesJson", "backgroundDecoration", "codeBlockTheme",
        "logoHref", "eyebrowStyle", "showThemeToggle", "logoPosition"
    ];

    /// <summary>
    /// Allow-list for 'update_branding'. primaryColor and accentColor also appear in
    /// AppearanceKeys, but they are separate fields sent by a different command, so the action
    /// chosen decides which one changes.
    /// </summary>
    private static readonly string[] BrandingKeys =
        ["logoUrl", "faviconUrl", "primaryColor", "accentColor", "footerText"];

    /// <summary>
    /// Dispatches one portal operation by action name; only the update actions read values, and the
    /// other optional arguments are checked only by the action that needs them, through
    /// RequiredText or RequiredGuid.
    /// </summary>
    [McpServerTool(Name = "manage_portal"),
     Description("Operate the public documentation portal. Actions: 'update_settings' (feature toggles, SEO, custom scripts and CSS), 'update_appearance' (theme, colours, fonts, layout) and 'update_branding' (logo, favicon, footer) each take a JSON object in values with only the keys you want to change — read the current keys with get_portal_settings; 'set_subdomain' moves the portal to another {subdomain}.docs address; 'unpublish' disables the portal and deletes its files; 'undeploy_version' removes one version from the deployment; 'set_default_version' makes a deployed version the root URL target; 'set_version_visibility' switches a published version between 'internal' and 'public' (switching a deployed version to internal undeploys it); 'preview' queues a render of any version, including drafts — poll it with get_portal_preview. Requires project context."),
     RequireMcpPermission("docs:manage-portal")]
    public static async Task<string> ManagePortal(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")] string documentationId,
        [Description("What to do: 'update_settings', 'update_appearance', 'update_branding', 'set_subdomain', 'unpublish', 'undeploy_version', 'set_default_version', 'set_version_visibility' or 'preview'")] string action,
        [Description("JSON object with the fields to change — for the three update actions. Only the keys you pass are changed; unknown keys are rejected. Example: {\"enableSearch\": true, \"siteTitle\": \"API Docs\"}")] string? values = null,
        [Description("Subdomain label — required for 'set_subdomain'")] string? subdomain = null,
        [Description("The doc version Id (Guid) — required for 'undeploy_version', 'set_default_version', 'set_version_visibility' and 'preview'")] string? versionId = null,
        [Description("Visibility for 'set_version_visibility': 'internal' or 'public'")] string? visibility = null,
        [Description("Optional rowVersion (Base64) from list_documentations for optimistic concurrency on 'set_version_visibility'")] string? rowVersion = null,
        CancellationToken cancellationToken = default)
    {
        // The session lookup and the context check run before any argument parsing, so a call
        // without an active project fails before any other error is reported.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        // The user id is resolved for every action, since each command records who made the
        // change.
        var userId = currentUser.GetRequiredUserId();
        // An organization id stored on the session takes precedence; the current user's
        // organization is used only when the session has none, and GetRequiredOrganizationId is
        // called only in that case.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // The null-forgiving operator and .Value assume the context check left a project id; if it
        // were still null, .Value would throw InvalidOperationException.
        var projectId = session.ProjectPublicId!.Value;
        // Parsed once up front, so a malformed documentation id is rejected before the action name
        // is even looked at.
        var docGuid = McpToolHelper.ParseGuid(documentationId, "documentationId");

        // The action is trimmed and lower-cased, so " Update_Settings " matches 'update_settings';
        // the error text in the default branch still quotes the caller's raw input.
        switch (action.Trim().ToLowerInvariant())
        {
            // Settings and branding reads take the organization id, while appearance does not,
            // which is why only the first and third helper receive orgId.
            case "update_settings":
                return await UpdateSettings(mediator, projectId, docGuid, orgId, userId, values, cancellationToken);

            case "update_appearance":
                return await UpdateAppearance(mediator, projectId, docGuid, userId, values, cancellationToken);

            case "update_branding":
                return await UpdateBranding(mediator, projectId, docGuid, orgId, userId, values, cancellationToken);

            // The subdomain is passed through untrimmed; RequiredText only rejects null, empty or
            // whitespace-only input.
            case "set_subdomain":
                var setResult = await mediator.Send(new SetPortalSubdomainCommand(
                    projectId, docGuid, RequiredText(subdomain, "subdomain", action), userId), cancellationToken);
                // The response echoes the subdomain the command returned, not the one the caller
                // sent, so any change the handler makes is visible.
                return Json(new { status = "updated", setResult.Subdomain });

            case "unpublish":
                await mediator.Send(new UnpublishPortalCommand(projectId, docGuid, userId), cancellationToken);
                return Json(new { status = "unpublished" });

            // The command returns nothing the tool uses, so success is reported purely from the
            // send not throwing.
            case "undeploy_version":
                await mediator.Send(new UndeployPortalVersionCommand(
                    projectId, docGuid, RequiredGuid(versionId, "versionId", action), userId), cancellationToken);
                // versionId here is the raw string argument, echoed as given, not the parsed Guid.
                return Json(new { status = "undeployed", versionId });

            case "set_default_version":
                await mediator.Send(new SetDefaultPortalVersionCommand(
                    projectId, docGuid, RequiredGuid(versionId, "versionId", action), userId), cancellationToken);
                return Json(new { status = "updated", versionId });

            // Both versionId and visibility are required; ParseVisibility maps 'internal' to
            // DocVisibility.Private. rowVersion is optional and, when present, is Base64-decoded;
            // malformed Base64 raises Convert's FormatException, not McpContextException.
            case "set_version_visibility":
                // An internal version that is deployed comes off the portal.
                var updated = await mediator.Send(new UpdateDocVersionVisibilityCommand(
                    projectId, docGuid, RequiredGuid(versionId, "versionId", action),
                    ParseVisibility(RequiredText(visibility, "visibility", action)), userId,
                    rowVersion is null ? null : Convert.FromBase64String(rowVersion)), cancellationToken);
                // Returns the new RowVersion so the caller can pass it back on a later visibility
                // change.
                return Json(new { status = "updated", updated.Id, updated.Visibility, updated.RowVersion });

            // Queues a render and returns at once; the hint tells the caller to poll
            // get_portal_preview with the returned previewId.
            case "preview":
                var preview = await mediator.Send(new PreviewPortalCommand(
                    projectId, docGuid, RequiredGuid(versionId, "versionId", action), userId), cancellationToken);
                return Json(new
                {
                    preview.Status,
                    preview.PreviewId,
                    hint = "Poll get_portal_preview with this previewId until status is 'ready'."
                });

            // Any unrecognized action, including an empty one, ends here; nothing has been sent to
            // the mediator at that point.
            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'update_settings', 'update_appearance', 'update_branding', 'set_subdomain', 'unpublish', 'undeploy_version', 'set_default_version', 'set_version_visibility' or 'preview'.");
        }
    }

    /// <summary>
    /// Read-only counterpart to manage_portal's settings and appearance updates; the keys it
    /// returns line up with SettingsKeys and AppearanceKeys.
    /// </summary>
    [McpServerTool(Name = "get_portal_settings"),
     Description("Read the portal configuration. Section 'settings' (default) returns the feature toggles, SEO fields, scripts, the public URL and the last build; 'appearance' returns theme, colours, fonts and layout; 'all' returns both. These are the keys manage_portal takes in its values object. Requires project context."),
     RequireMcpPermission("docs:manage-portal")]
    public static async Task<string> GetPortalSettings(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")] string documentationId,
        [Description("Which part to read: 'settings' (default), 'appearance' or 'all'")] string section = "settings",
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        // Same organization fallback as ManagePortal; only the settings query uses it, so it is
        // resolved even when only appearance is read.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var projectId = session.ProjectPublicId!.Value;
        var docGuid = McpToolHelper.ParseGuid(documentationId, "documentationId");
        // The section is normalized and checked before any query, so an invalid section costs no
        // mediator call.
        var normalized = section.Trim().ToLowerInvariant();
        if (normalized is not ("settings" or "appearance" or "all"))
            throw new McpContextException($"Invalid section '{section}'. Use 'settings', 'appearance' or 'all'.");

        // Both blocks start null, so the part that was not requested is serialized as null rather
        // than left out of the response shape.
        object? settings = null;
        object? appearance = null;

        // 'all' matches both conditions, so it issues two separate queries in sequence, settings
        // first.
        if (normalized is "settings" or "all")
        {
            var settingsDto = await mediator.Send(new GetPortalSettingsQuery(projectId, docGuid, orgId), cancellationToken);
            // Flattens the settings DTO and adds PortalSubdomain and PublicUrl, which are
            // read-only here and have no key in SettingsKeys.
            settings = new
            {
                settingsDto.PortalEnabled,
                settingsDto.SiteTitle,
                settingsDto.MetaDescription,
                settingsDto.OgImageUrl,
                settingsDto.HeadScripts,
                settingsDto.BodyScripts,
                settingsDto.EnableSearch,
                settingsDto.EnablePlayground,
                settingsDto.EnableCodeExamples,
                settingsDto.EnableAiChat,
                settingsDto.EnableFeedback,
                settingsDto.EnableTableOfContents,
                settingsDto.HideQualetroBranding,
                settingsDto.ShowVersionSwitcher,
                settingsDto.VersionHistoryLimit,
                settingsDto.CustomCss,
                settingsDto.ShowDeprecationInfo,
                settingsDto.EnableCopyPageMarkdown,
                settingsDto.EnableDownloadApiSpec,
                settingsDto.EnableOpenInChatGpt,
                settingsDto.EnableOpenInClaude,
                settingsDto.ShowFullyQualifiedSchemaNames,
                settingsDto.PlaygroundEnvironmentIds,
                settingsDto.PortalSubdomain,
                settingsDto.PublicUrl,
                lastBuild = settingsDto.LastBuild is null ? null : new
                {
                    settingsDto.LastBuild.Id,
                    settingsDto.LastBuild.Status,
                    settingsDto.LastBuild.PageCount,
                    settingsDto.LastBuild.CreatedAt
                }
            };
        }

        // Unlike settings, the appearance DTO is returned as is, so its serialized shape follows
        // the DTO's own properties.
        if (normalized is "appearance" or "all")
        {
            var appearanceDto = await mediator.Send(new GetPortalAppearanceQuery(projectId, docGuid), cancellationToken);
            appearance = appearanceDto;
        }

        // Example: section 'appearance' gives {settings: null, appearance: {...}}.
        return Json(new { settings, appearance });
    }

    /// <summary>
    /// Drives the custom-domain lifecycle. Each action sends exactly one command; this method does
    /// not check the order described in the tool text, so any sequencing rule must come from the
    /// command handlers.
    /// </summary>
    [McpServerTool(Name = "manage_custom_domain"),
     Description("Put the portal on a customer-owned domain. Actions in order: 'set' registers the domain and returns the CNAME and TXT records to publish; 'verify' checks those records; 'provision_ssl' starts the managed certificate once verification passed and may return a further DCV TXT record to publish; 'check_health' re-runs DNS and certificate checks on demand; 'remove' detaches the domain again. Poll progress with get_custom_domain_status. Requires project context."),
     RequireMcpPermission("docs:manage-portal")]
    public static async Task<string> ManageCustomDomain(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")] string documentationId,
        [Description("What to do: 'set', 'verify', 'provision_ssl', 'check_health' or 'remove'")] string action,
        [Description("The domain (e.g. 'docs.example.com') — required for 'set'")] string? domain = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        // No organization id is resolved in this tool; the commands receive only project,
        // documentation and, for most actions, the user id.
        var userId = currentUser.GetRequiredUserId();
        var projectId = session.ProjectPublicId!.Value;
        var docGuid = McpToolHelper.ParseGuid(documentationId, "documentationId");

        switch (action.Trim().ToLowerInvariant())
        {
            // Only 'set' needs the domain argument; for the other actions any domain value is
            // ignored.
            case "set":
                var setResult = await mediator.Send(new SetCustomDomainCommand(
                    projectId, docGuid, RequiredText(domain, "domain", action), userId), cancellationToken);
                // The DNS records the caller must publish are grouped under records: the CNAME
                // target plus the TXT host and value used for verification.
                return Json(new
                {
                    status = "set",
                    domain = setResult.CustomDomain,
                    setResult.CustomDomainStatus,
                    records = new
                    {
                        cname = setResult.CnameTarget,
                        txtHost = setResult.TxtRecordHost,
                        txtValue = setResult.TxtRecordValue
                    }
                });

            // Verify reports the CNAME and TXT checks separately, so a caller can tell which
            // record is still missing.
            case "verify":
                var verify = await mediator.Send(new VerifyCustomDomainCommand(projectId, docGuid, userId), cancellationToken);
                // Verified is collapsed into a status string, while the underlying lifecycle
                // status is returned alongside in CustomDomainStatus.
                return Json(new
                {
                    status = verify.Verified ? "verified" : "not_verified",
                    verify.CnameValid,
                    verify.TxtValid,
                    verify.ErrorMessage,
                    verify.CustomDomainStatus
                });

            // Initiated false maps to 'not_started'; ErrorMessage then carries the reason reported
            // by the command.
            case "provision_ssl":
                var provision = await mediator.Send(new ProvisionCustomDomainSslCommand(projectId, docGuid, userId), cancellationToken);
                return Json(new
                {
                    status = provision.Initiated ? "provisioning" : "not_started",
                    provision.CustomDomainStatus,
                    provision.ErrorMessage
                });

            // check_health is the only action here that sends no user id.
            case "check_health":
                var health = await mediator.Send(new CheckDomainHealthCommand(projectId, docGuid), cancellationToken);
                return Json(new
                {
                    status = "checked",
                    health.DnsValid,
                    health.SslValid,
                    health.Error,
                    health.CheckedAt
                });

            // Removal returns a fixed status; like the other void commands, failure shows only as
            // an exception from the send.
            case "remove":
                await mediator.Send(new RemoveCustomDomainCommand(projectId, docGuid, userId), cancellationToken);
                return Json(new { status = "removed" });

            // An unknown action fails before any command is sent.
            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'set', 'verify', 'provision_ssl', 'check_health' or 'remove'.");
        }
    }

    /// <summary>
    /// Read-only view of the custom domain. The health check is a second query, issued only on
    /// request.
    /// </summary>
    [McpServerTool(Name = "get_custom_domain_status"),
     Description("Where the custom domain stands: lifecycle status, the DNS records still to publish, and the SSL provisioning timestamps. Set includeHealth to append the last DNS/certificate health check. Requires project context."),
     RequireMcpPermission("docs:manage-portal")]
    public static async Task<string> GetCustomDomainStatus(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")] string documentationId,
        [Description("Also return the last domain health check (default false)")] bool includeHealth = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var projectId = session.ProjectPublicId!.Value;
        var docGuid = McpToolHelper.ParseGuid(documentationId, "documentationId");

        // The main status query takes the organization id; the health query below does not.
        var status = await mediator.Send(new CheckCustomDomainStatusQuery(projectId, docGuid, orgId), cancellationToken);

        // Stays null when includeHealth is false, and also when the health query returns null, so
        // a null health block can mean either case.
        object? healthBlock = null;
        if (includeHealth)
        {
            var health = await mediator.Send(new GetDomainHealthQuery(projectId, docGuid), cancellationToken);
            // Renames nothing but projects LastCheckedAt, distinct from the CheckedAt that the
            // on-demand check in manage_custom_domain returns.
            healthBlock = health is null
                ? null
                : new { health.DnsValid, health.SslValid, health.Error, health.LastCheckedAt };
        }

        // The DCV record fields are regrouped under records with short names; detected reflects
        // DcvRecordDetected from the status query.
        return Json(new
        {
            status.CustomDomain,
            status.Status,
            status.DnsVerificationError,
            status.SslProvisioningStartedAt,
            status.CustomDomainActivatedAt,
            records = new { host = status.DcvRecordHost, value = status.DcvRecordValue, detected = status.DcvRecordDetected },
            health = healthBlock
        });
    }

    /// <summary>
    /// Lists builds as returned by the query; this method does no sorting, so the newest-first
    /// order depends on the query.
    /// </summary>
    [McpServerTool(Name = "list_portal_builds"),
     Description("List the portal builds, most recent first, with status, page count and duration. Read a failing build's log with get_portal_build. Requires project context."),
     RequireMcpPermission("docs:manage-portal")]
    public static async Task<string> ListPortalBuilds(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")] string documentationId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, "documentationId");
        // The project id is read inline from the session here, after the same context check as the
        // other tools.
        var builds = await mediator.Send(new GetPortalBuildsQuery(session.ProjectPublicId!.Value, docGuid, orgId), cancellationToken);

        // The list projection leaves out the build log and file size, which only get_portal_build
        // returns; totalCount is the number of items returned, not a server-side total.
        return Json(new
        {
            items = builds.Select(b => new
            {
                b.Id,
                b.DocVersionId,
                b.DocVersionNumber,
                b.Status,
                b.ErrorMessage,
                b.PageCount,
                b.DurationMs,
                b.CreatedAt
            }),
            totalCount = builds.Count
        });
    }

    /// <summary>
    /// Full detail for one build; both the documentation id and the build id must parse as Guids
    /// before the query is sent.
    /// </summary>
    [McpServerTool(Name = "get_portal_build"),
     Description("One portal build in full, including its build log — the way to find out why a build failed. Get buildId from list_portal_builds. Requires project context."),
     RequireMcpPermission("docs:manage-portal")]
    public static async Task<string> GetPortalBuild(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")] string documentationId,
        [Description("The public Id (Guid) of the build")] string buildId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, "documentationId");
        // Parsed after the documentation id, so when both are malformed the documentation id error
        // is the one reported.
        var buildGuid = McpToolHelper.ParseGuid(buildId, "buildId");

        var build = await mediator.Send(
            new GetPortalBuildQuery(session.ProjectPublicId!.Value, docGuid, buildGuid, orgId), cancellationToken);

        // BuildLog is renamed buildLog explicitly; the other names come from the DTO and follow
        // the shared serializer options.
        return Json(new
        {
            build.Id,
            build.DocVersionId,
            build.DocVersionNumber,
            build.Status,
            build.ErrorMessage,
            buildLog = build.BuildLog,
            build.PageCount,
            build.FileSizeBytes,
            build.DurationMs,
            build.CreatedAt
        });
    }

    /// <summary>
    /// Lists live versions; IsDefault marks the one served at the root URL, which manage_portal's
    /// 'set_default_version' changes.
    /// </summary>
    [McpServerTool(Name = "get_portal_deployments"),
     Description("Which documentation versions are currently live on the portal, and which one the root URL points at. Requires project context."),
     RequireMcpPermission("docs:manage-portal")]
    public static async Task<string> GetPortalDeployments(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")] string documentationId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, "documentationId");
        // totalCount below counts the deployments returned, so it matches the length of items.
        var deployments = await mediator.Send(new GetPortalDeploymentsQuery(session.ProjectPublicId!.Value, docGuid, orgId), cancellationToken);

        return Json(new
        {
            items = deployments.Select(d => new
            {
                d.VersionPublicId,
                d.VersionNumber,
                d.IsDefault,
                d.DeployedAt,
                d.PageCount
            }),
            totalCount = deployments.Count
        });
    }

    /// <summary>
    /// Polling side of manage_portal's 'preview'; it sends one query per call and does no waiting
    /// itself.
    /// </summary>
    [McpServerTool(Name = "get_portal_preview"),
     Description("Poll a portal preview queued by manage_portal(action: 'preview'). The time-limited preview URL is filled in once status is 'ready'. Requires project context."),
     RequireMcpPermission("docs:manage-portal")]
    public static async Task<string> GetPortalPreview(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")] string documentationId,
        [Description("The preview Id (Guid) returned by manage_portal(action: 'preview')")] string previewId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, "documentationId");
        // A previewId that is not a Guid fails here, before any query is sent.
        var previewGuid = McpToolHelper.ParseGuid(previewId, "previewId");

        var preview = await mediator.Send(
            new GetPortalPreviewQuery(session.ProjectPublicId!.Value, docGuid, previewGuid, orgId), cancellationToken);

        // PreviewUrl and ExpiresAt are passed through as returned; whether they are set depends on
        // the preview's status, as the tool description says.
        return Json(new
        {
            preview.Id,
            preview.Status,
            preview.PreviewUrl,
            preview.ExpiresAt,
            preview.PageCount,
            preview.ErrorMessage
        });
    }

    /// <summary>
    /// Visitor analytics over a trailing window; daysBack is not range-checked here and is passed
    /// to both queries unchanged, so analytics and feedback always cover the same window.
    /// </summary>
    [McpServerTool(Name = "get_portal_analytics"),
     Description("What visitors did with the portal: page views, unique visitors, the daily trend, the most read pages, the top search terms, and the searches that found nothing (content gaps). Set includeFeedback to append the thumbs up/down summary with its best and worst pages. Requires project context."),
     RequireMcpPermission("docs:manage-portal")]
    public static async Task<string> GetPortalAnalytics(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")] string documentationId,
        [Description("How many days back to aggregate (default 30)")] int daysBack = 30,
        [Description("Also return the page feedback summary (default false)")] bool includeFeedback = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var projectId = session.ProjectPublicId!.Value;
        var docGuid = McpToolHelper.ParseGuid(documentationId, "documentationId");

        // A single summary query supplies the totals, top pages, top search terms and content
        // gaps.
        var analytics = await mediator.Send(
            new GetAnalyticsSummaryQuery(projectId, docGuid, orgId, daysBack), cancellationToken);

        // Stays null unless includeFeedback is true, so the second query runs only on request.
        object? feedbackBlock = null;
        if (includeFeedback)
        {
            var feedback = await mediator.Send(
                new GetFeedbackSummaryQuery(projectId, docGuid, orgId, daysBack), cancellationToken);
            // BottomPages is exposed as worstPages and both page lists are cut down to title and
            // counts; PositiveRate is passed through as computed by the query.
            feedbackBlock = new
            {
                feedback.TotalFeedback,
                feedback.PositiveCount,
                feedback.NegativeCount,
                feedback.PositiveRate,
                topPages = feedback.TopPages.Select(p => new
                {
                    page = p.PageTitle,
                    positive = p.PositiveCount,
                    negative = p.NegativeCount
                }),
                worstPages = feedback.BottomPages.Select(p => new
                {
                    page = p.PageTitle,
                    positive = p.PositiveCount,
                    negative = p.NegativeCount
                })
            };
        }

        return Json(new
        {
            analytics.TotalPageViews,
            analytics.TotalUniqueVisitors,
            topPages = analytics.TopPages.Select(p => new
            {
                pageId = p.PagePublicId,
                p.PageTitle,
                p.PageSlug,
                p.TotalViews,
                p.UniqueVisitors
            }),
            topSearchTerms = analytics.TopSearchTerms.Select(t => new
            {
                term = t.SearchTerm,
                count = t.SearchCount,
                results = t.ResultCount
            }),
            contentGaps = analytics.ContentGaps.Select(t => new
            {
                term = t.SearchTerm,
                count = t.SearchCount
            }),
            feedback = feedbackBlock
        });
    }

    /// <summary>
    /// Paged list of single feedback entries; page and pageSize are passed through without checks,
    /// so their limits are whatever the query enforces.
    /// </summary>
    [McpServerTool(Name = "list_page_feedback"),
     Description("The individual thumbs up/down entries visitors left, newest first, with their comments. Filter by sentiment or by a single page. Requires project context."),
     RequireMcpPermission("docs:manage-portal")]
    public static async Task<string> ListPageFeedback(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")] string documentationId,
        [Description("Page number, 1-based (default 1)")] int page = 1,
        [Description("Entries per page (default 20)")] int pageSize = 20,
        [Description("Filter by sentiment: true for positive only, false for negative only; omit for both")] bool? isPositive = null,
        [Description("Optional page Id (Guid) to restrict the list to one page")] string? pageId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, "documentationId");

        // pageId is parsed only when present; an empty string is not null, so it reaches ParseGuid
        // and is rejected there instead of meaning no filter.
        var list = await mediator.Send(new GetPageFeedbackQuery(
            session.ProjectPublicId!.Value,
            docGuid,
            orgId,
            page,
            pageSize,
            isPositive,
            pageId is null ? null : McpToolHelper.ParseGuid(pageId, "pageId")), cancellationToken);

        // Paging values are echoed from the query result rather than from the arguments, so any
        // adjustment the query makes shows up in the response.
        return Json(new
        {
            items = list.Items.Select(i => new
            {
                i.Id,
                pageId = i.PagePublicId,
                page = i.PageTitle,
                i.TargetKind,
                i.IsPositive,
                i.Comment,
                i.CreatedAt
            }),
            totalCount = list.TotalCount,
            page = list.Page,
            pageSize = list.PageSize
        });
    }

    // ---------------------------------------------------------------- helpers

    private static async Task<string> UpdateSettings(
        IMediator mediator, Guid projectId, Guid docGuid, long orgId, long userId, string? values, CancellationToken cancellationToken)
    {
        // Validation comes before the read, so a bad values object fails without a query. When
        // values is null or blank, patch is null, every getter returns its fallback, and the
        // command resends the current settings unchanged.
        var patch = ParseValues(values, SettingsKeys);
        // The current settings serve as fallbacks, because the command replaces all fields at once
        // and every field must be supplied.
        var current = await mediator.Send(new GetPortalSettingsQuery(projectId, docGuid, orgId), cancellationToken);

        // Each field is the patch value if its key is present, and the current value otherwise.
        // Example: values {"enableSearch": false, "siteTitle": null} turns search off, clears the
        // title, and resends every other field as read.
        await mediator.Send(new UpdatePortalSettingsCommand(
            projectId, docGuid,
            PortalEnabled: GetBool(patch, "portalEnabled", current.PortalEnabled),
            SiteTitle: GetString(patch, "siteTitle", current.SiteTitle),
            MetaDescription: GetString(patch, "metaDescription", current.MetaDescription),
            OgImageUrl: GetString(patch, "ogImageUrl", current.OgImageUrl),
            HeadScripts: GetString(patch, "headScripts", current.HeadScripts),
            BodyScripts: GetString(patch, "bodyScripts", current.BodyScripts),
            EnableSearch: GetBool(patch, "enableSearch", current.EnableSearch),
            EnablePlayground: GetBool(patch, "enablePlayground", current.EnablePlayground),
            EnableCodeExamples: GetBool(patch, "enableCodeExamples", current.EnableCodeExamples),
            EnableAiChat: GetBool(patch, "enableAiChat", current.EnableAiChat),
            EnableFeedback: GetBool(patch, "enableFeedback", current.EnableFeedback),
            EnableTableOfContents: GetBool(patch, "enableTableOfContents", current.EnableTableOfContents),
            HideQualetroBranding: GetBool(patch, "hideQualetroBranding", current.HideQualetroBranding),
            ModifiedByUserId: userId,
            ShowVersionSwitcher: GetBool(patch, "showVersionSwitcher", current.ShowVersionSwitcher),
            VersionHistoryLimit: GetInt(patch, "versionHistoryLimit", current.VersionHistoryLimit),
            CustomCss: GetString(patch, "customCss", current.CustomCss),
            ShowDeprecationInfo: GetBool(patch, "showDeprecationInfo", current.ShowDeprecationInfo),
            EnableCopyPageMarkdown: GetBool(patch, "enableCopyPageMarkdown", current.EnableCopyPageMarkdown),
            EnableDownloadApiSpec: GetBool(patch, "enableDownloadApiSpec", current.EnableDownloadApiSpec),
            EnableOpenInChatGpt: GetBool(patch, "enableOpenInChatGpt", current.EnableOpenInChatGpt),
            EnableOpenInClaude: GetBool(patch, "enableOpenInClaude", current.EnableOpenInClaude),
            ShowFullyQualifiedSchemaNames: GetBool(patch, "showFullyQualifiedSchemaNames", current.ShowFullyQualifiedSchemaNames),
            PlaygroundEnvironmentIds: GetGuidList(patch, "playgroundEnvironmentIds", current.PlaygroundEnvironmentIds)), cancellationToken);

        // The response does not echo the new values; callers re-read them with
        // get_portal_settings.
        return Json(new { status = "updated", updated = "settings" });
    }

    /// <summary>
    /// Same read-merge-write as UpdateSettings, but the appearance query takes no organization id.
    /// </summary>
    private static async Task<string> UpdateAppearance(
        IMediator mediator, Guid projectId, Guid docGuid, long userId, string? values, CancellationToken cancellationToken)
    {
        // For integer fields such as baseFontSize, a JSON null clears the value, while a fraction
        // or an out-of-range number is rejected by GetInt.
        var patch = ParseValues(values, AppearanceKeys);
        var current = await mediator.Send(new GetPortalAppearanceQuery(projectId, docGuid), cancellationToken);

        // Every appearance field is supplied, with ModifiedByUserId placed between the merged
        // fields as the command's named parameters allow.
        await mediator.Send(new UpdatePortalAppearanceCommand(
            projectId, docGuid,
            Theme: GetString(patch, "theme", current.Theme),
            PrimaryColor: GetString(patch, "primaryColor", current.PrimaryColor),
            AccentColor: GetString(patch, "accentColor", current.AccentColor),
            BackgroundColor: GetString(patch, "backgroundColor", current.BackgroundColor),
            FontFamily: GetString(patch, "fontFamily", current.FontFamily),
            CodeFontFamily: GetString(patch, "codeFontFamily", current.CodeFontFamily),
            EnableDarkMode: GetBool(patch, "enableDarkMode", current.EnableDarkMode),
            ApiReferenceLayout: GetString(patch, "apiReferenceLayout", current.ApiReferenceLayout),
            ContentWidthMode: GetString(patch, "contentWidthMode", current.ContentWidthMode),
            ModifiedByUserId: userId,
            HeadingFontFamily: GetString(patch, "headingFontFamily", current.HeadingFontFamily),
            BodyFontWeight: GetInt(patch, "bodyFontWeight", current.BodyFontWeight),
            HeadingFontWeight: GetInt(patch, "headingFontWeight", current.HeadingFontWeight),
            BaseFontSize: GetInt(patch, "baseFontSize", current.BaseFontSize),
            HeadingScalePercent: GetInt(patch, "headingScalePercent", current.HeadingScalePercent),
            DefaultThemeMode: GetString(patch, "defaultThemeMode", current.DefaultThemeMode),
            ApiNavigationMode: GetString(patch, "apiNavigationMode", current.ApiNavigationMode),
            ApiPrevNext: GetBool(patch, "apiPrevNext", current.ApiPrevNext),
            FolderLandingMode: GetString(patch, "folderLandingMode", current.FolderLandingMode),
            ThemeOverridesJson: GetString(patch, "themeOverridesJson", current.ThemeOverridesJson),
            BackgroundDecoration: GetString(patch, "backgroundDecoration", current.BackgroundDecoration),
            CodeBlockTheme: GetString(patch, "codeBlockTheme", current.CodeBlockTheme),
            LogoHref: GetString(patch, "logoHref", current.LogoHref),
            EyebrowStyle: GetString(patch, "eyebrowStyle", current.EyebrowStyle),
            ShowThemeToggle: GetBool(patch, "showThemeToggle", current.ShowThemeToggle),
            LogoPosition: GetString(patch, "logoPosition", current.LogoPosition)), cancellationToken);

        return Json(new { status = "updated", updated = "appearance" });
    }

    /// <summary>
    /// Branding has no single-item query here, so the current values come from the project's
    /// documentation list.
    /// </summary>
    private static async Task<string> UpdateBranding(
        IMediator mediator, Guid projectId, Guid docGuid, long orgId, long userId, string? values, CancellationToken cancellationToken)
    {
        // Keys are checked before the list query, so an unknown key fails without any read.
        var patch = ParseValues(values, BrandingKeys);

        // The whole documentation list for the project is fetched to find one entry.
        var docs = await mediator.Send(new GetDocumentationsQuery(projectId, orgId), cancellationToken);
        // Fails with McpContextException both when the id is not in the list and when the entry's
        // Branding is null, because the null-conditional and the ?? cover both cases.
        var current = docs.Documentations.FirstOrDefault(d => d.Id == docGuid)?.Branding
            ?? throw new McpContextException($"Documentation {docGuid} not found in the active project.");

        // All five branding fields are sent; fields not named in values keep the values read
        // above.
        await mediator.Send(new UpdatePortalBrandingCommand(
            projectId, docGuid,
            LogoUrl: GetString(patch, "logoUrl", current.LogoUrl),
            FaviconUrl: GetString(patch, "faviconUrl", current.FaviconUrl),
            PrimaryColor: GetString(patch, "primaryColor", current.PrimaryColor),
            AccentColor: GetString(patch, "accentColor", current.AccentColor),
            FooterText: GetString(patch, "footerText", current.FooterText),
            ModifiedByUserId: userId), cancellationToken);

        return Json(new { status = "updated", updated = "branding" });
    }

    /// <summary>Parses the JSON values object, rejecting keys the action does not know so a typo is not silently ignored.</summary>
    private static JsonElement? ParseValues(string? values, IReadOnlyList<string> knownKeys)
    {
        // A missing or whitespace-only values string means "change nothing", signalled by a null
        // result that the getters treat as no keys.
        if (string.IsNullOrWhiteSpace(values))
            return null;

        JsonDocument document;
        try
        {
            // The JsonDocument is kept alive through the returned RootElement, which the getters
            // read afterwards.
            document = JsonDocument.Parse(values);
        }
        catch (JsonException ex)
        {
            // The parser's own message is included so the caller can see where the JSON broke.
            throw new McpContextException($"values is not valid JSON: {ex.Message}");
        }

        // Arrays, strings, numbers and literals are rejected; only an object can carry named keys.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new McpContextException("values must be a JSON object, e.g. {\"enableSearch\": true}.");

        // The comparison is case-insensitive, so "SiteTitle" is accepted for "siteTitle". Every
        // unknown name is collected, so one error lists them all.
        var unknown = document.RootElement.EnumerateObject()
            .Select(p => p.Name)
            .Where(name => !knownKeys.Contains(name, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // Example: {"enableSerch": true} for settings is rejected with the name enableSerch and
        // the full list of valid keys.
        if (unknown.Count > 0)
            throw new McpContextException(
                $"Unknown key(s) in values: {string.Join(", ", unknown)}. " +
                $"Valid keys: {string.Join(", ", knownKeys)}.");

        // Returning the root element lets the typed getters look keys up lazily, each with its own
        // fallback.
        return document.RootElement;
    }

    /// <summary>
    /// Finds a key by a case-insensitive linear scan. If the object holds the same key twice, even
    /// differing only in case, the first one in document order wins.
    /// </summary>
    private static bool TryGet(JsonElement? patch, string key, out JsonElement value)
    {
        if (patch is not null)
        {
            foreach (var property in patch.Value.EnumerateObject())
            {
                if (string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        // default is assigned only to satisfy the out parameter; callers must read value only when
        // the method returns true.
        value = default;
        return false;
    }

    /// <summary>
    /// Unlike the string and integer getters, JSON null is rejected, because the fallback and
    /// result are a non-nullable bool.
    /// </summary>
    private static bool GetBool(JsonElement? patch, string key, bool fallback)
    {
        if (!TryGet(patch, key, out var value))
            return fallback;

        // Only true or false literals are accepted; a string "true" or the number 1 raises the
        // error.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new McpContextException($"values.{key} must be true or false.")
        };
    }

    /// <summary>
    /// A present key with JSON null yields null, which overwrites the current value rather than
    /// keeping it.
    /// </summary>
    private static string? GetString(JsonElement? patch, string key, string? fallback)
    {
        if (!TryGet(patch, key, out var value))
            return fallback;

        // Numbers and booleans are rejected, so {"siteTitle": 5} fails instead of being turned
        // into text.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null => null,
            _ => throw new McpContextException($"values.{key} must be a string or null.")
        };
    }

    /// <summary>
    /// Missing key keeps the fallback, JSON null clears the value, and any number must fit in Int32
    /// with no fraction.
    /// </summary>
    private static int? GetInt(JsonElement? patch, string key, int? fallback)
    {
        if (!TryGet(patch, key, out var value))
            return fallback;

        // TryGetInt32 fails for values such as 1.5 or 3000000000, so those fall through to the
        // error branch.
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var number) => number,
            JsonValueKind.Null => null,
            _ => throw new McpContextException($"values.{key} must be a whole number or null.")
        };
    }

    /// <summary>
    /// The list replaces the current one as a whole; an empty array clears it, and there is no
    /// per-item add or remove.
    /// </summary>
    private static IReadOnlyList<Guid>? GetGuidList(JsonElement? patch, string key, IReadOnlyList<Guid>? fallback)
    {
        if (!TryGet(patch, key, out var value))
            return fallback;

        // JSON null is not accepted here, unlike for strings and integers, so the list cannot be
        // nulled through this key.
        if (value.ValueKind != JsonValueKind.Array)
            throw new McpContextException($"values.{key} must be an array of GUID strings.");

        // Each item is parsed with ParseGuid and tagged values.<key> for error messages; a JSON
        // null item becomes an empty string and so fails parsing.
        return value.EnumerateArray()
            .Select(item => McpToolHelper.ParseGuid(item.GetString() ?? "", $"values.{key}"))
            .ToList();
    }

    /// <summary>
    /// All tool responses go through the shared options in McpToolHelper, so property naming and
    /// null handling are set in one place.
    /// </summary>
    private static string Json(object payload) => JsonSerializer.Serialize(payload, McpToolHelper.JsonOptions);

    /// <summary>Strict mapping of the <c>visibility</c> tool argument: only 'internal' or 'public' are accepted.</summary>
    private static DocVisibility ParseVisibility(string visibility) => visibility.Trim().ToLowerInvariant() switch
    {
        "internal" => DocVisibility.Private,
        "public" => DocVisibility.Public,
        _ => throw new McpContextException($"Invalid visibility '{visibility}'. Use 'internal' or 'public'.")
    };

    /// <summary>
    /// The whitespace check comes first, so an empty value gets the "required for action" message
    /// rather than a Guid parse error.
    /// </summary>
    private static Guid RequiredGuid(string? value, string paramName, string action)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new McpContextException($"{paramName} is required for action '{action}'.");
        // ParseGuid handles the format check and reports it under paramName.
        return McpToolHelper.ParseGuid(value, paramName);
    }

    /// <summary>
    /// Only presence is checked; the value is returned exactly as given, including any surrounding
    /// spaces.
    /// </summary>
    private static string RequiredText(string? value, string paramName, string action)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new McpContextException($"{paramName} is required for action '{action}'.");
        return value;
    }
}
