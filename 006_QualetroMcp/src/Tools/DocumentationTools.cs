/*
 * Exposes the documentation module as MCP tools: each public static method resolves the caller's
 * session, turns string arguments into Guids or enum values, sends one or two MediatR queries or
 * commands, and returns a hand-shaped anonymous object serialized to JSON. Project-scoped tools
 * call RequireProjectContext before reading the project id from the session; the three
 * organization-template tools skip that check and work from the organization id alone.
 * Organization ids come from the session first and fall back to the current user, while write
 * tools also pass the current user's id. The "manage_" tools switch on a trimmed, lowercased
 * action string and rely on private helpers that reject missing arguments and parse enums. Several
 * update paths (page, snippet, org template, settings) read the stored state first and send back
 * every field they do not change.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Documentation.Application.Commands.AddApiSpecSnapshot;
using Qualetro.Modules.Documentation.Application.Commands.ApproveDocVersion;
using Qualetro.Modules.Documentation.Application.Commands.CloneDocVersion;
using Qualetro.Modules.Documentation.Application.Commands.CreateDocFolder;
using Qualetro.Modules.Documentation.Application.Commands.CreateDocPage;
using Qualetro.Modules.Documentation.Application.Commands.CreateDocSnippet;
using Qualetro.Modules.Documentation.Application.Commands.CreateDocumentation;
using Qualetro.Modules.Documentation.Application.Commands.CreateDocVersion;
using Qualetro.Modules.Documentation.Application.Commands.CreateOrgDocTemplate;
using Qualetro.Modules.Documentation.Application.Commands.DeleteDocFolder;
using Qualetro.Modules.Documentation.Application.Commands.DeleteDocPage;
using Qualetro.Modules.Documentation.Application.Commands.DeleteDocSnippet;
using Qualetro.Modules.Documentation.Application.Commands.DeleteDocVersion;
using Qualetro.Modules.Documentation.Application.Commands.DeleteOrgDocTemplate;
using Qualetro.Modules.Documentation.Application.Commands.MoveTreeItem;
using Qualetro.Modules.Documentation.Application.Commands.RemoveApiSpecSnapshot;
using Qualetro.Modules.Documentation.Application.Commands.ReorderEndpoints;
using Qualetro.Modules.Documentation.Application.Commands.ReorderTags;
using Qualetro.Modules.Documentation.Application.Commands.ReorderTreeItems;
using Qualetro.Modules.Documentation.Application.Commands.RestoreDocPageRevision;
using Qualetro.Modules.Documentation.Application.Commands.SetDocPageLock;
using Qualetro.Modules.Documentation.Application.Commands.SetSnapshotAutoSync;
using Qualetro.Modules.Documentation.Application.Commands.SetSpecFolderDescription;
using Qualetro.Modules.Documentation.Application.Commands.TriggerPortalBuild;
using Qualetro.Modules.Documentation.Application.Commands.UpdateApiSpecSnapshot;
using Qualetro.Modules.Documentation.Application.Commands.UpdateDocFolder;
using Qualetro.Modules.Documentation.Application.Commands.UpdateDocPage;
using Qualetro.Modules.Documentation.Application.Commands.UpdateDocSettings;
using Qualetro.Modules.Documentation.Application.Commands.UpdateDocSnippet;
using Qualetro.Modules.Documentation.Application.Commands.UpdateDocVersionStatus;
using Qualetro.Modules.Documentation.Application.Commands.UpdateEndpointAnnotation;
using Qualetro.Modules.Documentation.Application.Commands.UpdateOrgDocTemplate;
using Qualetro.Modules.Documentation.Application.Queries.GetAvailableSpecs;
using Qualetro.Modules.Documentation.Application.Queries.GetDocPageDetail;
using Qualetro.Modules.Documentation.Application.Queries.GetDocPageRevisions;
using Qualetro.Modules.Documentation.Application.Queries.GetDocSettings;
using Qualetro.Modules.Documentation.Application.Queries.GetDocSnippet;
using Qualetro.Modules.Documentation.Application.Queries.GetDocSnippets;
using Qualetro.Modules.Documentation.Application.Queries.GetDocTree;
using Qualetro.Modules.Documentation.Application.Queries.GetDocumentations;
using Qualetro.Modules.Documentation.Application.Queries.GetDocVersionPublishState;
using Qualetro.Modules.Documentation.Application.Queries.GetOrgDocTemplate;
using Qualetro.Modules.Documentation.Application.Queries.GetOrgDocTemplates;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalUrl;
using Qualetro.Modules.Documentation.Application.Queries.GetSnippetUsages;
using Qualetro.Modules.Documentation.Application.Queries.GetSpecUsageInDocs;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// The class has no fields or state, and every member is static, so the tools share nothing between
/// calls except what the injected session store and mediator hold. Each McpServerTool method
/// becomes one tool: parameters typed as McpServer, McpSessionStore, ICurrentUserService, IMediator
/// or CancellationToken are supplied by the host, and the remaining ones come from the caller's
/// arguments. The private helpers near the tools normalize input and raise McpContextException
/// naming the offending parameter and, where relevant, the action.
/// </summary>
[McpServerToolType]
public class DocumentationTools
{
    /// <summary>
    /// Read-only listing of the project's documentations: it sends GetDocumentationsQuery with the
    /// session project and organization and maps each result into nested JSON with branding and a
    /// short summary per version. It needs only docs:read and never asks for a user id, because
    /// nothing is written.
    /// </summary>
    [McpServerTool(Name = "list_documentations")]
    [Description("List all documentations in the active project with their versions. Returns documentation settings, branding info, and version summaries (status, visibility, dates). Requires project context (call set_context first).")]
    [RequireMcpPermission("docs:read")]
    public static async Task<string> ListDocumentations(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        // The session resolved here is the only source of the project id and, when present, of the
        // organization id for the rest of the method; RequireProjectContext runs before either is
        // read.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        // The session's organization id wins whenever it is set; only a null one falls back to
        // GetRequiredOrganizationId on the current user, so a session bound to an organization
        // decides which organization the query runs against.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // ProjectPublicId is nullable: the ! only silences the compiler and .Value would throw
        // InvalidOperationException on null, which is why the project-context check must stay
        // ahead of this line.
        var query = new GetDocumentationsQuery(session.ProjectPublicId!.Value, orgId);
        var result = await mediator.Send(query, cancellationToken);

        // The inner Select calls are lazy and only run while JsonSerializer walks this object
        // inside Serialize below. count reads Count on the same collection, so two documentations
        // give count 2 whatever their version lists hold, and an empty result gives an empty array
        // with count 0.
        var response = new
        {
            documentations = result.Documentations.Select(d => new
            {
                id = d.Id,
                customDomain = d.CustomDomain,
                customDomainVerified = d.CustomDomainVerified,
                branding = new
                {
                    logoUrl = d.Branding.LogoUrl,
                    primaryColor = d.Branding.PrimaryColor,
                    accentColor = d.Branding.AccentColor,
                    faviconUrl = d.Branding.FaviconUrl,
                    footerText = d.Branding.FooterText
                },
                versioningScheme = d.VersioningScheme,
                requireApproval = d.RequireApproval,
                versions = d.Versions.Select(v => new
                {
                    id = v.Id,
                    versionNumber = v.VersionNumber,
                    status = v.Status,
                    visibility = v.Visibility,
                    publishedAt = v.PublishedAt,
                    createdAt = v.CreatedAt
                })
            }),
            count = result.Documentations.Count
        };

        // The anonymous members are already camelCase, so the JSON keys are exactly these names;
        // every tool in this class serializes with the shared McpToolHelper.JsonOptions.
        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Returns the tree of one version: both ids are parsed first, the query returns the root-level
    /// nodes, and SerializeTreeNodes rebuilds the nesting by recursing into each folder's children.
    /// Only docs:read is needed.
    /// </summary>
    [McpServerTool(Name = "get_doc_tree")]
    [Description("Get the documentation tree (folders, pages, spec snapshots) for a specific version. Returns a hierarchical structure with sort order. Each node is typed as page, folder, or specSnapshot. Requires project context (call set_context first).")]
    [RequireMcpPermission("docs:read")]
    public static async Task<string> GetDocTree(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // nameof passes the literal names "documentationId" and "versionId" to ParseGuid, so each
        // parse is tied to the argument it came from.
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var query = new GetDocTreeQuery(session.ProjectPublicId!.Value, docGuid, versionGuid, orgId);
        var result = await mediator.Send(query, cancellationToken);

        // The response wraps the node list in an object under "items" instead of returning a bare
        // array.
        var response = new
        {
            items = SerializeTreeNodes(result.Items)
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Creates one page in a version and returns the new page's id and slug from the command
    /// result, so a caller who omitted slug reads the one the command settled on here. It writes,
    /// so it takes the current user's id, and it passes no organization id to the command.
    /// </summary>
    [McpServerTool(Name = "create_doc_page")]
    [Description("Create a new documentation page with Markdown content in a doc version. Optionally place it inside a folder. Returns the created page ID and slug. The version must be in Draft or Review status (mutable). Requires project context (call set_context first).")]
    [RequireMcpPermission("docs:write")]
    public static async Task<string> CreateDocPage(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version (must be Draft or Review)")]
        string versionId,
        [Description("Page title")]
        string title,
        [Description("Markdown content for the page")]
        string? content = null,
        [Description("Optional parent folder public Id (Guid) to place the page in")]
        string? parentFolderId = null,
        [Description("Page type: custom, gettingStarted, authentication, environments, errorCodes, rateLimits, webhooks, sdks, changelog (default: custom)")]
        string? pageType = null,
        [Description("Optional URL slug (lowercase letters, digits and single hyphens). Defaults to a slug derived from the title.")]
        string? slug = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        // The acting user's id goes into the command; unlike the read tools this method never
        // resolves an organization.
        var userId = currentUser.GetRequiredUserId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        // Only null skips parsing: an empty string is still handed to ParseGuid. The cast gives
        // both branches of the conditional the common type Guid?, and a null parent is passed
        // through as is.
        var parentFolderGuid = parentFolderId is not null
            ? McpToolHelper.ParseGuid(parentFolderId, nameof(parentFolderId))
            : (Guid?)null;
        // An omitted pageType becomes DocPageType.Custom; a given one goes through
        // ParseDocPageType, which trims and lowercases, so "GettingStarted" and " gettingstarted "
        // both give GettingStarted.
        var parsedPageType = pageType is not null
            ? ParseDocPageType(pageType)
            : DocPageType.Custom;

        // Slug is passed by name as a trailing optional argument and is null whenever the caller
        // gave none; title and content are forwarded untouched.
        var command = new CreateDocPageCommand(
            session.ProjectPublicId!.Value, docGuid, versionGuid, title, content, parentFolderGuid, userId,
            parsedPageType, Slug: slug);
        var result = await mediator.Send(command, cancellationToken);

        var response = new
        {
            id = result.Id,
            slug = result.Slug
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Replaces a page's title and content in two mediator calls: a detail read, then the update.
    /// The permission attribute lists docs:read next to docs:write, and the method does run a read
    /// query before writing.
    /// </summary>
    [McpServerTool(Name = "update_doc_page")]
    [Description("Update an existing documentation page's title and content, and optionally its URL slug. Omitting the slug keeps the current one; setting it makes the previous slug redirect to the new one in the published portal. Only allowed on mutable versions (Draft or Review status). Requires project context (call set_context first).")]
    [RequireMcpPermission("docs:read", "docs:write")]
    public static async Task<string> UpdateDocPage(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        [Description("The public Id (Guid) of the page to update")]
        string pageId,
        [Description("New page title")]
        string title,
        [Description("New Markdown content")]
        string content,
        [Description("Optional new URL slug (lowercase letters, digits and single hyphens). Omit to keep the current one; changing it keeps the previous slug alive as a redirect in the published portal.")]
        string? slug = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var pageGuid = McpToolHelper.ParseGuid(pageId, nameof(pageId));

        // The detail read supplies StructuredContent and Icon, which this tool does not accept as
        // input, so the update carries the values just read for those two fields. The organization
        // id is resolved only for this query; the update command itself takes none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var detailQuery = new GetDocPageDetailQuery(
            session.ProjectPublicId!.Value, docGuid, versionGuid, pageGuid, orgId);
        var current = await mediator.Send(detailQuery, cancellationToken);

        // current?. guards a null detail result; in that case StructuredContent and Icon are both
        // sent as null. title and content always replace the stored ones, and a null slug is
        // passed through unchanged.
        var command = new UpdateDocPageCommand(
            session.ProjectPublicId!.Value, docGuid, versionGuid, pageGuid,
            title, content, userId, current?.StructuredContent, current?.Icon, Slug: slug);
        await mediator.Send(command, cancellationToken);

        // The reply is a fixed status and message; nothing from the update command is echoed, so a
        // caller wanting the resulting slug must read the page again.
        return JsonSerializer.Serialize(new { status = "ok", message = "Page updated successfully." }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Reads one page through the same GetDocPageDetailQuery that UpdateDocPage uses, parsing the
    /// documentation, version and page ids in that order.
    /// </summary>
    [McpServerTool(Name = "get_doc_page")]
    [Description("Get a documentation page with full content and metadata. Returns title, slug, Markdown content, page type, and timestamps. Requires project context (call set_context first).")]
    [RequireMcpPermission("docs:read")]
    public static async Task<string> GetDocPage(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        [Description("The public Id (Guid) of the page")]
        string pageId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var pageGuid = McpToolHelper.ParseGuid(pageId, nameof(pageId));
        var query = new GetDocPageDetailQuery(session.ProjectPublicId!.Value, docGuid, versionGuid, pageGuid, orgId);
        var result = await mediator.Send(query, cancellationToken);

        // Only these seven fields leave the tool; the detail result also holds StructuredContent
        // and Icon, which UpdateDocPage reads but this response leaves out.
        var response = new
        {
            id = result.Id,
            title = result.Title,
            slug = result.Slug,
            content = result.Content,
            pageType = result.PageType,
            createdAt = result.CreatedAt,
            modifiedAt = result.ModifiedAt
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Creates a folder in a version, optionally nested under another folder, and returns the new
    /// folder's id and slug. Like page creation it needs docs:write and the user id but no
    /// organization id.
    /// </summary>
    [McpServerTool(Name = "create_doc_folder")]
    [Description("Create a folder in the documentation tree to organize pages. Optionally nest inside another folder. Returns the folder ID and slug. The version must be in Draft or Review status (mutable). Requires project context (call set_context first).")]
    [RequireMcpPermission("docs:write")]
    public static async Task<string> CreateDocFolder(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        [Description("Folder name")]
        string name,
        [Description("Optional icon identifier for the folder")]
        string? icon = null,
        [Description("Optional description")]
        string? description = null,
        [Description("Optional parent folder public Id (Guid) for nesting")]
        string? parentFolderId = null,
        [Description("Optional URL slug (lowercase letters, digits and single hyphens). Defaults to a slug derived from the name.")]
        string? slug = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        // Same null-only rule as for pages: an omitted parent leaves the Guid? null, while any
        // supplied string, empty included, goes to ParseGuid.
        var parentFolderGuid = parentFolderId is not null
            ? McpToolHelper.ParseGuid(parentFolderId, nameof(parentFolderId))
            : (Guid?)null;

        // icon, description and slug are forwarded exactly as received, null when omitted; the
        // name is required by the tool signature but is not checked for blank text here.
        var command = new CreateDocFolderCommand(
            session.ProjectPublicId!.Value, docGuid, versionGuid, name, icon, description, parentFolderGuid, userId, false, Slug: slug);
        var result = await mediator.Send(command, cancellationToken);

        var response = new
        {
            id = result.Id,
            slug = result.Slug
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Deep-copies an existing version into a new one through CloneDocVersionCommand and returns
    /// the new version's id and number. It is gated by docs:publish rather than docs:write, the
    /// same permission as the other version-lifecycle tools.
    /// </summary>
    [McpServerTool(Name = "clone_doc_version")]
    [Description("Creates a new mutable Draft version by deep-copying an existing version (pages, folders, snapshots). Use this to start a repeatable sync after a version was published. Returns the new version's Id and version number. Requires project context (call set_context first).")]
    [RequireMcpPermission("docs:publish")]
    public static async Task<string> CloneDocVersion(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the source version to deep-copy")]
        string sourceVersionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        // Only the source version is identified; the target version gets created by the command,
        // so there is no target id to parse.
        var sourceGuid = McpToolHelper.ParseGuid(sourceVersionId, nameof(sourceVersionId));

        var command = new CloneDocVersionCommand(session.ProjectPublicId!.Value, docGuid, sourceGuid, null, userId);
        var result = await mediator.Send(command, cancellationToken);

        var response = new
        {
            id = result.Id,
            versionNumber = result.VersionNumber
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Moves one version to Published by sending the same UpdateDocVersionStatusCommand that
    /// manage_doc_version uses for set_status, with the status fixed to DocVersionStatus.Published.
    /// </summary>
    [McpServerTool(Name = "publish_doc_version")]
    [Description("Publish a documentation version, making it live. The version must be in Review status. Publishing transitions it to Published and archives any previously published version. Requires project context (call set_context first).")]
    [RequireMcpPermission("docs:publish")]
    public static async Task<string> PublishDocVersion(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version to publish")]
        string versionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        // The last argument is the concurrency token slot that set_status fills from rowVersion;
        // here it is always null, so this tool never supplies a token.
        var command = new UpdateDocVersionStatusCommand(
            session.ProjectPublicId!.Value, docGuid, versionGuid, DocVersionStatus.Published, userId, null);
        await mediator.Send(command, cancellationToken);

        return JsonSerializer.Serialize(new { status = "ok", message = "Version published successfully." }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Starts a portal build for one version and reports the outcome fields the command returns. It
    /// requires docs:manage-portal, the same permission as get_portal_url.
    /// </summary>
    [McpServerTool(Name = "trigger_portal_build")]
    [Description("Trigger a portal build for a published documentation version. Renders all pages and uploads to blob storage. Returns build status and metrics. Requires project context (call set_context first).")]
    [RequireMcpPermission("docs:manage-portal")]
    public static async Task<string> TriggerPortalBuild(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the published doc version to build")]
        string versionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        var command = new TriggerPortalBuildCommand(session.ProjectPublicId!.Value, docGuid, versionGuid, userId);
        var result = await mediator.Send(command, cancellationToken);

        // Passes the build metrics straight from the command result: an id, a status, the page
        // count, the output size in bytes and the duration in milliseconds.
        var response = new
        {
            buildId = result.BuildId,
            status = result.Status,
            pageCount = result.PageCount,
            fileSizeBytes = result.FileSizeBytes,
            durationMs = result.DurationMs
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Read-only lookup of a documentation's public URL and custom-domain state; it needs only the
    /// documentation id, no version, and still requires project context.
    /// </summary>
    [McpServerTool(Name = "get_portal_url")]
    [Description("Get the public portal URL for a documentation (the custom domain if one is configured, otherwise null) along with its custom-domain setup status. Requires project context (call set_context first).")]
    [RequireMcpPermission("docs:manage-portal")]
    public static async Task<string> GetPortalUrl(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var query = new GetPortalUrlQuery(session.ProjectPublicId!.Value, docGuid, orgId);
        var result = await mediator.Send(query, cancellationToken);

        var response = new
        {
            publicUrl = result.PublicUrl,
            customDomain = result.CustomDomain,
            customDomainStatus = result.CustomDomainStatus
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Normalizes with Trim and ToLowerInvariant before matching, so the keys are the lowercased
    /// forms of the camelCase names quoted in the error, e.g. "rateLimits" and "RATELIMITS" both
    /// give RateLimits. Anything else, an empty string included, throws McpContextException quoting
    /// the input as given. create_doc_page, manage_org_doc_template create and the
    /// list_org_doc_templates filter all parse through here.
    /// </summary>
    private static DocPageType ParseDocPageType(string pageType)
        => pageType.Trim().ToLowerInvariant() switch
        {
            "custom" => DocPageType.Custom,
            "gettingstarted" => DocPageType.GettingStarted,
            "authentication" => DocPageType.Authentication,
            "environments" => DocPageType.Environments,
            "errorcodes" => DocPageType.ErrorCodes,
            "ratelimits" => DocPageType.RateLimits,
            "webhooks" => DocPageType.Webhooks,
            "sdks" => DocPageType.Sdks,
            "changelog" => DocPageType.Changelog,
            _ => throw new McpContextException(
                $"Invalid page type '{pageType}'. Allowed values: custom, gettingStarted, authentication, environments, errorCodes, rateLimits, webhooks, sdks, changelog.")
        };

    /// <summary>
    /// Turns tree DTOs into JSON-ready objects, recursing through folder children so the output
    /// nests as deep as the folders do. Each branch builds a different anonymous type, which is why
    /// Select gets object? as an explicit type argument and the result is a List&lt;object?&gt;.
    /// </summary>
    private static List<object?> SerializeTreeNodes(List<DocTreeNodeDto> items)
        => items.Select<DocTreeNodeDto, object?>(node =>
        {
            // The payloads are tested in a fixed order, Page, then Folder, then SpecSnapshot, and
            // the first non-null one wins; a node holding more than one would be emitted with only
            // that first payload.
            if (node.Page is not null)
                return new
                {
                    id = node.Id,
                    type = node.Type,
                    sortOrder = node.SortOrder,
                    page = new
                    {
                        id = node.Page.Id,
                        title = node.Page.Title,
                        slug = node.Page.Slug,
                        pageType = node.Page.PageType
                    }
                };
            // Folder children are serialized by calling this method again on node.Folder.Children,
            // so a folder three levels deep yields three nested "children" arrays.
            if (node.Folder is not null)
                return new
                {
                    id = node.Id,
                    type = node.Type,
                    sortOrder = node.SortOrder,
                    folder = new
                    {
                        id = node.Folder.Id,
                        name = node.Folder.Name,
                        slug = node.Folder.Slug,
                        icon = node.Folder.Icon,
                        children = SerializeTreeNodes(node.Folder.Children)
                    }
                };
            // A snapshot node exposes the frozen version number next to the newest published one
            // and hasNewerVersion, so a reader can compare, for example, a snapshot frozen at 3
            // against a latest of 5.
            if (node.SpecSnapshot is not null)
                return new
                {
                    id = node.Id,
                    type = node.Type,
                    sortOrder = node.SortOrder,
                    specSnapshot = new
                    {
                        id = node.SpecSnapshot.Id,
                        specName = node.SpecSnapshot.SpecName,
                        versionNumber = node.SpecSnapshot.VersionNumber,
                        endpointCount = node.SpecSnapshot.EndpointCount,
                        playgroundEnabled = node.SpecSnapshot.PlaygroundEnabled,
                        hasNewerVersion = node.SpecSnapshot.HasNewerVersion,
                        latestPublishedVersionNumber = node.SpecSnapshot.LatestPublishedVersionNumber
                    }
                };
            // A node with none of the three payloads still keeps its id, type and sort order, so
            // it is neither dropped nor null in the output.
            return new { id = node.Id, type = node.Type, sortOrder = node.SortOrder };
        }).ToList();

    /// <summary>
    /// One tool for four snapshot operations, chosen by action: add, update, remove and
    /// set_auto_sync each send their own command. The documentation and version ids are parsed for
    /// every action; specId is needed only by add and snapshotId by the other three, each checked
    /// through RequiredDocGuid inside its case.
    /// </summary>
    [McpServerTool(Name = "manage_spec_snapshot")]
    [Description("Manage the API spec snapshots embedded in a documentation version. Actions: 'add' freezes a spec's latest published version into the doc tree (needs specId from list_available_specs); 'update' toggles the try-it playground and/or refreshes the frozen copy from the spec's newest published version (set refresh to true); 'remove' takes it out of the tree; 'set_auto_sync' decides whether the snapshot follows future spec publishes on its own. 'add' needs specId, everything else snapshotId from get_doc_tree. The version must be Draft or Review. Requires project context.")]
    [RequireMcpPermission("docs:write")]
    public static async Task<string> ManageSpecSnapshot(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        [Description("What to do: 'add', 'update', 'remove' or 'set_auto_sync'")]
        string action,
        [Description("The public Id (Guid) of the API specification — required for 'add'")]
        string? specId = null,
        [Description("The public Id (Guid) of the snapshot — required for everything but 'add'")]
        string? snapshotId = null,
        [Description("Optional parent folder Id (Guid) to place the snapshot in, for 'add'")]
        string? parentFolderId = null,
        [Description("Whether the portal shows the interactive try-it playground — used by 'add' (default false) and 'update' (omit to keep the current setting)")]
        bool? playgroundEnabled = null,
        [Description("For 'update': re-freeze the snapshot from the spec's newest published version (default false)")]
        bool refresh = false,
        [Description("Whether the snapshot follows future spec publishes automatically — required for 'set_auto_sync'")]
        bool? autoSyncEnabled = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var projectId = session.ProjectPublicId!.Value;
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        // Trim and ToLowerInvariant let " ADD " and "Set_Auto_Sync" match the lowercase case
        // labels; the error message in default still quotes the action as the caller sent it.
        switch (action.Trim().ToLowerInvariant())
        {
            case "add":
            {
                // The parent folder is parsed before specId is checked, because RequiredDocGuid
                // only runs while the command's arguments are evaluated on the next statement.
                var parent = parentFolderId is null
                    ? (Guid?)null
                    : McpToolHelper.ParseGuid(parentFolderId, nameof(parentFolderId));
                // playgroundEnabled ?? false turns an omitted flag into an explicit false for a
                // new snapshot; the reply returns the new snapshot id and the spec name the
                // command resolved.
                var result = await mediator.Send(new AddApiSpecSnapshotCommand(
                    projectId, docGuid, versionGuid,
                    RequiredDocGuid(specId, nameof(specId), action),
                    parent, playgroundEnabled ?? false, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "added", id = result.Id, specName = result.SpecName }, McpToolHelper.JsonOptions);
            }
            case "update":
            {
                // Unlike add, update forwards playgroundEnabled as a nullable, so null reaches the
                // command unchanged; refresh defaults to false and is always sent.
                await mediator.Send(new UpdateApiSpecSnapshotCommand(
                    projectId, docGuid, versionGuid,
                    RequiredDocGuid(snapshotId, nameof(snapshotId), action),
                    playgroundEnabled, refresh, userId), cancellationToken);
                // id echoes the snapshotId string as the caller sent it, not a value returned by
                // the command, and refresh is echoed so the caller sees whether a re-freeze was
                // requested.
                return JsonSerializer.Serialize(new { status = "updated", id = snapshotId, refresh }, McpToolHelper.JsonOptions);
            }
            case "remove":
            {
                await mediator.Send(new RemoveApiSpecSnapshotCommand(
                    projectId, docGuid, versionGuid,
                    RequiredDocGuid(snapshotId, nameof(snapshotId), action), userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "removed", id = snapshotId }, McpToolHelper.JsonOptions);
            }
            case "set_auto_sync":
            {
                // autoSyncEnabled is checked before snapshotId, so a call missing both reports the
                // missing autoSyncEnabled first.
                if (autoSyncEnabled is null)
                    throw new McpContextException("autoSyncEnabled is required for action 'set_auto_sync'.");
                await mediator.Send(new SetSnapshotAutoSyncCommand(
                    projectId, docGuid, versionGuid,
                    RequiredDocGuid(snapshotId, nameof(snapshotId), action), autoSyncEnabled.Value, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "updated", id = snapshotId, autoSyncEnabled = autoSyncEnabled.Value }, McpToolHelper.JsonOptions);
            }
            // Any other action, including an empty string, ends here without a mediator call.
            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'add', 'update', 'remove' or 'set_auto_sync'.");
        }
    }

    /// <summary>
    /// Four ways to shape how one snapshot appears, chosen by action. The snapshot id is a required
    /// parameter and is parsed up front for every action, while the list, endpoint, folder path and
    /// content inputs are each used by only some actions.
    /// </summary>
    [McpServerTool(Name = "manage_snapshot_content")]
    [Description("Control how a spec snapshot is presented in the portal. Actions: 'reorder_endpoints' and 'reorder_tags' set a custom order (pass every id/name at that level in the order you want); 'set_endpoint_annotation' adds Markdown prose above one endpoint — send an empty content to remove it; 'set_folder_description' sets the intro Markdown of a designer folder path (empty content removes it, and the portal falls back to the same-named tag's description). Requires project context.")]
    [RequireMcpPermission("docs:write")]
    public static async Task<string> ManageSnapshotContent(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        [Description("The public Id (Guid) of the spec snapshot")]
        string snapshotId,
        [Description("What to do: 'reorder_endpoints', 'reorder_tags', 'set_endpoint_annotation' or 'set_folder_description'")]
        string action,
        [Description("Endpoint ids in the desired order, comma-separated — required for 'reorder_endpoints'")]
        string? endpointIds = null,
        [Description("Tag names in the desired order, comma-separated — required for 'reorder_tags'")]
        string? tagNames = null,
        [Description("The endpoint id the annotation belongs to — required for 'set_endpoint_annotation'")]
        string? endpointId = null,
        [Description("Designer folder path (e.g. 'Billing/Invoices') — required for 'set_folder_description'")]
        string? folderPath = null,
        [Description("Markdown content for 'set_endpoint_annotation' and 'set_folder_description'; empty removes it")]
        string? content = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var projectId = session.ProjectPublicId!.Value;
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        // snapshotId is parsed before the action is looked at, so a malformed snapshot id fails
        // even when the action itself is unknown.
        var snapGuid = McpToolHelper.ParseGuid(snapshotId, nameof(snapshotId));

        switch (action.Trim().ToLowerInvariant())
        {
            case "reorder_endpoints":
            {
                // SplitList requires the text and splits it on commas, e.g. "b, a ,c" gives
                // ["b","a","c"]; endpoint ids stay strings, they are not parsed as Guids.
                var ordered = SplitList(endpointIds, nameof(endpointIds), action);
                await mediator.Send(new ReorderEndpointsCommand(projectId, docGuid, versionGuid, snapGuid, ordered, userId), cancellationToken);
                // count is the number of entries after splitting and trimming, e.g. "b,,a" reports
                // 2, not the number of commas plus one.
                return JsonSerializer.Serialize(new { status = "reordered", count = ordered.Count }, McpToolHelper.JsonOptions);
            }
            case "reorder_tags":
            {
                var ordered = SplitList(tagNames, nameof(tagNames), action);
                await mediator.Send(new ReorderTagsCommand(projectId, docGuid, versionGuid, snapGuid, ordered, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "reordered", count = ordered.Count }, McpToolHelper.JsonOptions);
            }
            case "set_endpoint_annotation":
            {
                // endpointId must be non-blank, but content may be null or empty; both are
                // forwarded as is.
                await mediator.Send(new UpdateEndpointAnnotationCommand(
                    projectId, docGuid, versionGuid, snapGuid,
                    RequiredDocText(endpointId, nameof(endpointId), action), content, userId), cancellationToken);
                // The status is decided here from the input content, not from the command result:
                // null, empty or whitespace content reports "removed", anything else "updated".
                return JsonSerializer.Serialize(new { status = string.IsNullOrWhiteSpace(content) ? "removed" : "updated", endpointId }, McpToolHelper.JsonOptions);
            }
            // folderPath is forwarded as one string, e.g. "Billing/Invoices"; it is not split on
            // slashes here.
            case "set_folder_description":
            {
                await mediator.Send(new SetSpecFolderDescriptionCommand(
                    projectId, docGuid, versionGuid, snapGuid,
                    RequiredDocText(folderPath, nameof(folderPath), action), content, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = string.IsNullOrWhiteSpace(content) ? "removed" : "updated", folderPath }, McpToolHelper.JsonOptions);
            }
            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'reorder_endpoints', 'reorder_tags', 'set_endpoint_annotation' or 'set_folder_description'.");
        }
    }

    /// <summary>
    /// Lists the project's specs as candidates for a snapshot, scoped by documentation and version,
    /// mapping each spec's public id, name, published flag and latest published version number.
    /// </summary>
    [McpServerTool(Name = "list_available_specs")]
    [Description("List the project's API specifications with their published status — the candidates for manage_spec_snapshot(action: 'add'). A spec without a published version cannot be snapshotted. Requires project context.")]
    [RequireMcpPermission("docs:read")]
    public static async Task<string> ListAvailableSpecs(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        var result = await mediator.Send(new GetAvailableSpecsQuery(
            session.ProjectPublicId!.Value, docGuid, versionGuid, orgId), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            specs = result.Specs.Select(s => new
            {
                id = s.PublicId,
                name = s.Name,
                hasPublishedVersion = s.HasPublishedVersion,
                latestPublishedVersionNumber = s.LatestPublishedVersionNumber
            }),
            count = result.Specs.Count
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Finds the documentation versions that embed one spec. includePublished is forwarded to the
    /// query unchanged; the tool itself does no filtering.
    /// </summary>
    [McpServerTool(Name = "get_spec_usage_in_docs")]
    [Description("Find which documentation versions embed a given API specification — read this after publishing a spec to see which snapshots are now stale. By default only mutable (Draft/Review) doc versions are listed; set includePublished to also see the live ones. Requires project context.")]
    [RequireMcpPermission("docs:read")]
    public static async Task<string> GetSpecUsageInDocs(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the API specification")]
        string specId,
        [Description("Also list published doc versions, not just mutable ones (default false)")]
        bool includePublished = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        var result = await mediator.Send(new GetSpecUsageInDocsQuery(
            session.ProjectPublicId!.Value, specGuid, orgId, includePublished), cancellationToken);

        // usages is a lazy projection enumerated during serialization; snapshottedVersionNumber is
        // the spec version frozen in that doc version, listed beside the doc version's own number
        // and status.
        return JsonSerializer.Serialize(new
        {
            isUsedInDocs = result.IsUsedInDocs,
            usages = result.Usages.Select(u => new
            {
                documentationId = u.DocumentationPublicId,
                versionId = u.VersionPublicId,
                versionNumber = u.VersionNumber,
                snapshottedVersionNumber = u.SnapshotVersionNumber,
                versionStatus = u.DocVersionStatus
            })
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Shared by the two reorder actions of manage_snapshot_content. The value must be non-blank,
    /// then it is split on commas with trimming and empty entries removed.
    /// </summary>
    private static List<string> SplitList(string? value, string paramName, string action)
    {
        // With both split options, entries that are blank after trimming are dropped, e.g. " a ,
        // ,b" becomes ["a","b"].
        var entries = RequiredDocText(value, paramName, action)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        // Text such as ",,," passes RequiredDocText but splits into nothing, so this second check
        // reports it separately as an empty list.
        if (entries.Count == 0)
            throw new McpContextException($"{paramName} must contain at least one entry.");
        return entries;
    }

    /// <summary>
    /// Create, update or delete a snippet of one version, chosen by action. Create and delete each
    /// send a single command; update reads the snippet first so omitted fields keep their stored
    /// values.
    /// </summary>
    [McpServerTool(Name = "manage_doc_snippet")]
    [Description("Manage the reusable snippets of a documentation version — blocks of Markdown that pages embed by slug, so one edit updates every page using them. Actions: 'create' (needs name and content), 'update' (name, content and/or description; omitted fields keep their current value) and 'delete'. Check get_doc_snippet with includeUsages before deleting. Requires project context.")]
    [RequireMcpPermission("docs:write")]
    public static async Task<string> ManageDocSnippet(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        [Description("What to do: 'create', 'update' or 'delete'")]
        string action,
        [Description("The public Id (Guid) of the snippet — required for 'update' and 'delete'")]
        string? snippetId = null,
        [Description("Snippet name — required for 'create'")]
        string? name = null,
        [Description("Markdown content — required for 'create'")]
        string? content = null,
        [Description("Optional description")]
        string? description = null,
        [Description("Optional rowVersion (Base64) from get_doc_snippet for optimistic concurrency")]
        string? rowVersion = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var projectId = session.ProjectPublicId!.Value;
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        switch (action.Trim().ToLowerInvariant())
        {
            case "create":
            {
                // Arguments are evaluated left to right, so name is checked before content;
                // description stays optional and may be null.
                var result = await mediator.Send(new CreateDocSnippetCommand(
                    projectId, docGuid, versionGuid,
                    RequiredDocText(name, nameof(name), action),
                    RequiredDocText(content, nameof(content), action),
                    description, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "created", id = result.Id, slug = result.Slug }, McpToolHelper.JsonOptions);
            }
            case "update":
            {
                // The command is a full replace — read the current values first so
                // omitted fields keep theirs.
                var snippetGuid = RequiredDocGuid(snippetId, nameof(snippetId), action);
                var current = await mediator.Send(new GetDocSnippetQuery(projectId, docGuid, versionGuid, snippetGuid), cancellationToken);
                // ?? only replaces null: an omitted name keeps the stored one, but an empty string
                // is sent as empty. rowVersion, when given, is decoded from Base64 here, and
                // Convert.FromBase64String throws FormatException on malformed text before the
                // command is sent.
                var result = await mediator.Send(new UpdateDocSnippetCommand(
                    projectId, docGuid, versionGuid, snippetGuid,
                    name ?? current.Name,
                    content ?? current.Content,
                    description ?? current.Description,
                    userId,
                    rowVersion is not null ? Convert.FromBase64String(rowVersion) : null), cancellationToken);
                // The reply carries the rowVersion from the command result, which a caller can
                // pass into the next update.
                return JsonSerializer.Serialize(new { status = "updated", id = result.Id, slug = result.Slug, rowVersion = result.RowVersion }, McpToolHelper.JsonOptions);
            }
            case "delete":
            {
                await mediator.Send(new DeleteDocSnippetCommand(
                    projectId, docGuid, versionGuid,
                    RequiredDocGuid(snippetId, nameof(snippetId), action), userId), cancellationToken);
                // The delete reply echoes the snippetId string as sent; the command returns
                // nothing that is used.
                return JsonSerializer.Serialize(new { status = "deleted", id = snippetId }, McpToolHelper.JsonOptions);
            }
            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'create', 'update' or 'delete'.");
        }
    }

    /// <summary>
    /// Lists a version's snippets. Unlike most read tools here it resolves no organization id; the
    /// query takes only project, documentation and version.
    /// </summary>
    [McpServerTool(Name = "list_doc_snippets")]
    [Description("List the snippets of a documentation version with their slug, content and how many pages use each one. Requires project context.")]
    [RequireMcpPermission("docs:read")]
    public static async Task<string> ListDocSnippets(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        var snippets = await mediator.Send(new GetDocSnippetsQuery(
            session.ProjectPublicId!.Value, docGuid, versionGuid), cancellationToken);

        // Each entry carries usageCount and rowVersion, so a caller can see which snippets are in
        // use and hold the token for an update without a second call.
        return JsonSerializer.Serialize(new
        {
            snippets = snippets.Select(s => new
            {
                id = s.Id,
                name = s.Name,
                slug = s.Slug,
                description = s.Description,
                usageCount = s.UsageCount,
                rowVersion = s.RowVersion
            }),
            count = snippets.Count
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Reads one snippet and, only when includeUsages is true, runs a second query for the pages
    /// that embed it.
    /// </summary>
    [McpServerTool(Name = "get_doc_snippet")]
    [Description("Get one snippet with its full Markdown content and rowVersion. Set includeUsages to also list the pages embedding it — do that before deleting one. Requires project context.")]
    [RequireMcpPermission("docs:read")]
    public static async Task<string> GetDocSnippet(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        [Description("The public Id (Guid) of the snippet")]
        string snippetId,
        [Description("Also list the pages using this snippet (default false)")]
        bool includeUsages = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var projectId = session.ProjectPublicId!.Value;
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var snippetGuid = McpToolHelper.ParseGuid(snippetId, nameof(snippetId));

        var snippet = await mediator.Send(new GetDocSnippetQuery(projectId, docGuid, versionGuid, snippetGuid), cancellationToken);
        // usages stays null when includeUsages is false, so the usages key is present but empty of
        // data; when requested it is a lazy projection of page id, title and slug.
        object? usages = null;
        if (includeUsages)
        {
            var list = await mediator.Send(new GetSnippetUsagesQuery(projectId, docGuid, versionGuid, snippetGuid), cancellationToken);
            usages = list.Select(u => new { pageId = u.PageId, title = u.Title, slug = u.Slug });
        }

        return JsonSerializer.Serialize(new
        {
            id = snippet.Id,
            name = snippet.Name,
            slug = snippet.Slug,
            content = snippet.Content,
            description = snippet.Description,
            usageCount = snippet.UsageCount,
            rowVersion = snippet.RowVersion,
            usages
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Organization-level templates: create, update or delete by action. It never calls
    /// RequireProjectContext, since the commands take only the organization id, and it is gated by
    /// org:manage-settings instead of a docs permission.
    /// </summary>
    [McpServerTool(Name = "manage_org_doc_template")]
    [Description("Manage the organization-wide documentation templates new pages start from. Actions: 'create' (needs pageType, name and content), 'update' (name, content and/or description; omitted fields keep their current value) and 'delete'. These are organization settings, not project content — they apply to every project in the organization.")]
    [RequireMcpPermission("org:manage-settings")]
    public static async Task<string> ManageOrgDocTemplate(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update' or 'delete'")]
        string action,
        [Description("The public Id (Guid) of the template — required for 'update' and 'delete'")]
        string? templateId = null,
        [Description("Page type the template applies to: custom, gettingStarted, authentication, environments, errorCodes, rateLimits, webhooks, sdks, changelog — required for 'create'")]
        string? pageType = null,
        [Description("Template name — required for 'create'")]
        string? name = null,
        [Description("Markdown content — required for 'create'")]
        string? content = null,
        [Description("Optional description")]
        string? description = null,
        [Description("Optional rowVersion (Base64) from get_org_doc_template for optimistic concurrency")]
        string? rowVersion = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        var userId = currentUser.GetRequiredUserId();
        // The session's organization id is preferred, with the current user's as fallback, the
        // same rule the project tools use.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        switch (action.Trim().ToLowerInvariant())
        {
            case "create":
            {
                // Argument order fixes the check order: pageType must be present and valid, then
                // name, then content; description stays optional.
                var result = await mediator.Send(new CreateOrgDocTemplateCommand(
                    orgId,
                    ParseDocPageType(RequiredDocText(pageType, nameof(pageType), action)),
                    RequiredDocText(name, nameof(name), action),
                    RequiredDocText(content, nameof(content), action),
                    description,
                    userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "created", id = result.Id }, McpToolHelper.JsonOptions);
            }
            case "update":
            {
                // templateId is required before the read, so a missing id fails without any query
                // being sent.
                var templateGuid = RequiredDocGuid(templateId, nameof(templateId), action);
                // Full-replace command — keep omitted fields as they are.
                var current = await mediator.Send(new GetOrgDocTemplateQuery(orgId, templateGuid), cancellationToken);
                // The update command takes the template id before the organization id, and its
                // fields merge with ?? the same way as snippets: only null keeps a value, while an
                // empty string overwrites it. A rowVersion is decoded from Base64 only when
                // supplied.
                var result = await mediator.Send(new UpdateOrgDocTemplateCommand(
                    templateGuid, orgId,
                    name ?? current.Name,
                    content ?? current.Content,
                    description ?? current.Description,
                    userId,
                    rowVersion is not null ? Convert.FromBase64String(rowVersion) : null), cancellationToken);
                return JsonSerializer.Serialize(new { status = "updated", id = result.Id, rowVersion = result.RowVersion }, McpToolHelper.JsonOptions);
            }
            case "delete":
            {
                // Delete needs only the template id and organization; the reply echoes the
                // templateId string as sent.
                await mediator.Send(new DeleteOrgDocTemplateCommand(
                    RequiredDocGuid(templateId, nameof(templateId), action), orgId, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "deleted", id = templateId }, McpToolHelper.JsonOptions);
            }
            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'create', 'update' or 'delete'.");
        }
    }

    /// <summary>
    /// Lists the organization's templates with their full content. It checks no project context; a
    /// null pageType sends no filter, while a given one must parse, or the call throws before any
    /// query.
    /// </summary>
    [McpServerTool(Name = "list_org_doc_templates")]
    [Description("List the organization's documentation page templates, optionally filtered to one page type. Returns each template's full content.")]
    [RequireMcpPermission("docs:read")]
    public static async Task<string> ListOrgDocTemplates(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Optional page type filter: custom, gettingStarted, authentication, environments, errorCodes, rateLimits, webhooks, sdks, changelog")]
        string? pageType = null,
        CancellationToken cancellationToken = default)
    {
        // The session is used only for its organization id here, with the same fallback to the
        // current user.
        var orgId = McpToolHelper.GetSession(server, sessionStore).OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var templates = await mediator.Send(new GetOrgDocTemplatesQuery(
            orgId, pageType is null ? null : ParseDocPageType(pageType)), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            templates = templates.Select(t => new
            {
                id = t.Id,
                pageType = t.PageType,
                name = t.Name,
                description = t.Description,
                content = t.Content,
                rowVersion = t.RowVersion
            }),
            count = templates.Count
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Reads one organization template by id, with no project check; the organization decides which
    /// templates are reachable.
    /// </summary>
    [McpServerTool(Name = "get_org_doc_template")]
    [Description("Get one organization documentation template with its full content and rowVersion.")]
    [RequireMcpPermission("docs:read")]
    public static async Task<string> GetOrgDocTemplate(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the template")]
        string templateId,
        CancellationToken cancellationToken = default)
    {
        var orgId = McpToolHelper.GetSession(server, sessionStore).OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var result = await mediator.Send(new GetOrgDocTemplateQuery(
            orgId, McpToolHelper.ParseGuid(templateId, nameof(templateId))), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            id = result.Id,
            pageType = result.PageType,
            name = result.Name,
            description = result.Description,
            content = result.Content,
            rowVersion = result.RowVersion
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Update or delete one folder. Documentation, version and folder ids are parsed up front for
    /// both actions.
    /// </summary>
    [McpServerTool(Name = "manage_doc_folder")]
    [Description("Change or remove a folder in the documentation tree. Actions: 'update' renames it and/or sets icon, description, slug or section flag — every field you omit keeps its current value, and an empty string clears it; 'delete' removes the folder and everything nested in it. Create folders with create_doc_folder. Get folderId and rowVersion from get_doc_tree. The version must be Draft or Review. Requires project context.")]
    [RequireMcpPermission("docs:write")]
    public static async Task<string> ManageDocFolder(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        [Description("The public Id (Guid) of the folder")]
        string folderId,
        [Description("What to do: 'update' or 'delete'")]
        string action,
        [Description("New folder name — omit to keep the current one")]
        string? name = null,
        [Description("New icon identifier — omit to keep, empty string to clear")]
        string? icon = null,
        [Description("New description — omit to keep, empty string to clear")]
        string? description = null,
        [Description("New URL slug (lowercase letters, digits and single hyphens) — omit to keep")]
        string? slug = null,
        [Description("Whether the folder renders as a section header instead of a collapsible folder — omit to keep")]
        bool? isSection = null,
        [Description("Optional rowVersion (Base64) from get_doc_tree for optimistic concurrency")]
        string? rowVersion = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var projectId = session.ProjectPublicId!.Value;
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var folderGuid = McpToolHelper.ParseGuid(folderId, nameof(folderId));

        switch (action.Trim().ToLowerInvariant())
        {
            case "update":
            {
                // name, icon, description, slug and isSection are forwarded exactly as received,
                // nulls included, without reading the folder first, so how an omitted or empty
                // field is stored is decided by UpdateDocFolderCommand. rowVersion is
                // Base64-decoded only when given.
                var result = await mediator.Send(new UpdateDocFolderCommand(
                    projectId, docGuid, versionGuid, folderGuid,
                    name, icon, description, userId,
                    isSection,
                    rowVersion is not null ? Convert.FromBase64String(rowVersion) : null,
                    Slug: slug), cancellationToken);
                // The reply returns the folder's resulting name, slug, icon, section flag and new
                // rowVersion from the command, so the caller sees the stored state rather than its
                // own input.
                return JsonSerializer.Serialize(new
                {
                    status = "updated",
                    id = result.Id,
                    name = result.Name,
                    slug = result.Slug,
                    icon = result.Icon,
                    isSection = result.IsSection,
                    rowVersion = result.RowVersion
                }, McpToolHelper.JsonOptions);
            }
            case "delete":
            {
                await mediator.Send(new DeleteDocFolderCommand(
                    projectId, docGuid, versionGuid, folderGuid, userId), cancellationToken);
                // Delete sends the folder id alone; the reply echoes the folderId string as sent.
                return JsonSerializer.Serialize(new { status = "deleted", id = folderId }, McpToolHelper.JsonOptions);
            }
            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'update' or 'delete'.");
        }
    }

    /// <summary>
    /// Delete, lock, unlock or restore a page, with documentation, version and page ids parsed up
    /// front for every action; only restore_revision needs a further argument.
    /// </summary>
    [McpServerTool(Name = "manage_doc_page")]
    [Description("Page operations beyond writing content. Actions: 'delete' removes the page; 'lock' makes it reject content edits (moving and deleting stay allowed), 'unlock' lifts that; 'restore_revision' rolls the page back to an earlier revision — the current state is snapshotted first, so a restore is itself undoable, and the page must be unlocked. 'restore_revision' needs revisionId from list_doc_page_revisions. Create and edit pages with create_doc_page / update_doc_page. Requires project context.")]
    [RequireMcpPermission("docs:write")]
    public static async Task<string> ManageDocPage(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        [Description("The public Id (Guid) of the page")]
        string pageId,
        [Description("What to do: 'delete', 'lock', 'unlock' or 'restore_revision'")]
        string action,
        [Description("The public Id (Guid) of the revision — required for 'restore_revision'")]
        string? revisionId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var projectId = session.ProjectPublicId!.Value;
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        var pageGuid = McpToolHelper.ParseGuid(pageId, nameof(pageId));

        switch (action.Trim().ToLowerInvariant())
        {
            case "delete":
            {
                await mediator.Send(new DeleteDocPageCommand(projectId, docGuid, versionGuid, pageGuid, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "deleted", id = pageId }, McpToolHelper.JsonOptions);
            }
            // Two labels share one body: lock and unlock differ only in the boolean sent, which is
            // true exactly when the normalized action is "lock".
            case "lock":
            case "unlock":
            {
                // The normalization is repeated here because the switch does not keep its lowered
                // value; e.g. " Lock " normalizes to "lock" and sends true.
                var result = await mediator.Send(new SetDocPageLockCommand(
                    projectId, docGuid, versionGuid, pageGuid, action.Trim().ToLowerInvariant() == "lock", userId), cancellationToken);
                // locked comes from the command result, while status is derived from the requested
                // action.
                return JsonSerializer.Serialize(new
                {
                    status = action.Trim().ToLowerInvariant() == "lock" ? "locked" : "unlocked",
                    id = result.Id,
                    locked = result.IsLocked
                }, McpToolHelper.JsonOptions);
            }
            case "restore_revision":
            {
                // revisionId is required only here; the reply reports the page's title and
                // modification time as returned after the restore.
                var result = await mediator.Send(new RestoreDocPageRevisionCommand(
                    projectId, docGuid, versionGuid, pageGuid,
                    RequiredDocGuid(revisionId, nameof(revisionId), action), userId), cancellationToken);
                return JsonSerializer.Serialize(new
                {
                    status = "restored",
                    id = result.Id,
                    title = result.Title,
                    modifiedAt = result.ModifiedAt
                }, McpToolHelper.JsonOptions);
            }
            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'delete', 'lock', 'unlock' or 'restore_revision'.");
        }
    }

    /// <summary>
    /// Lists a page's revisions. The three ids are parsed inline as query arguments, left to right,
    /// and the list is mapped in the order the query returns it.
    /// </summary>
    [McpServerTool(Name = "list_doc_page_revisions")]
    [Description("List a page's revision history, newest first. Metadata only — read a revision's content with get_doc_page_revision before restoring it via manage_doc_page. Requires project context.")]
    [RequireMcpPermission("docs:read")]
    public static async Task<string> ListDocPageRevisions(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        [Description("The public Id (Guid) of the page")]
        string pageId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var revisions = await mediator.Send(new GetDocPageRevisionsQuery(
            session.ProjectPublicId!.Value, McpToolHelper.ParseGuid(documentationId, nameof(documentationId)),
            McpToolHelper.ParseGuid(versionId, nameof(versionId)),
            McpToolHelper.ParseGuid(pageId, nameof(pageId)), orgId), cancellationToken);

        // Only id, creation time and author name are mapped per revision; the content is fetched
        // per revision with get_doc_page_revision.
        return JsonSerializer.Serialize(new
        {
            revisions = revisions.Select(r => new
            {
                id = r.Id,
                createdAt = r.CreatedAt,
                createdByName = r.CreatedByName
            }),
            count = revisions.Count
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Reads one revision in full through GetDocPageRevisionDetailQuery, parsing documentation,
    /// version, page and revision ids inline, in that order.
    /// </summary>
    [McpServerTool(Name = "get_doc_page_revision")]
    [Description("Get one revision's full title and content — the preview before restoring it with manage_doc_page(action: 'restore_revision'). Get revisionId from list_doc_page_revisions. Requires project context.")]
    [RequireMcpPermission("docs:read")]
    public static async Task<string> GetDocPageRevision(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        [Description("The public Id (Guid) of the page")]
        string pageId,
        [Description("The public Id (Guid) of the revision")]
        string revisionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var revision = await mediator.Send(new GetDocPageRevisionDetailQuery(
            session.ProjectPublicId!.Value, McpToolHelper.ParseGuid(documentationId, nameof(documentationId)),
            McpToolHelper.ParseGuid(versionId, nameof(versionId)),
            McpToolHelper.ParseGuid(pageId, nameof(pageId)),
            McpToolHelper.ParseGuid(revisionId, nameof(revisionId)), orgId), cancellationToken);

        // The reply includes the revision's icon as well as its title and content.
        return JsonSerializer.Serialize(new
        {
            id = revision.Id,
            createdAt = revision.CreatedAt,
            createdByName = revision.CreatedByName,
            title = revision.Title,
            content = revision.Content,
            icon = revision.Icon
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Move one tree item or reorder the items under one parent. Both actions use tree-item ids,
    /// not page or folder ids, and only the documentation and version ids are parsed before the
    /// switch.
    /// </summary>
    [McpServerTool(Name = "manage_doc_tree")]
    [Description("Restructure the documentation tree. Actions: 'move' puts one tree item under a different folder (omit targetFolderId to move it to the root; folders may nest four levels deep); 'reorder' sets the display order within one parent — pass every item ID at that level in the order you want, and omit parentFolderId for the root level. The IDs are the tree-item IDs from get_doc_tree (the node 'id', not the page or folder id). Requires project context.")]
    [RequireMcpPermission("docs:write")]
    public static async Task<string> ManageDocTree(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        [Description("What to do: 'move' or 'reorder'")]
        string action,
        [Description("The tree-item Id (Guid) to move — required for 'move'")]
        string? treeItemId = null,
        [Description("Target folder Id (Guid) for 'move'; omit to move to the root level")]
        string? targetFolderId = null,
        [Description("Tree-item Ids (Guids) in the desired order, comma-separated — required for 'reorder'. All of them must sit under the same parent.")]
        string? itemIds = null,
        [Description("Parent folder Id (Guid) whose children are being reordered; omit for the root level")]
        string? parentFolderId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var projectId = session.ProjectPublicId!.Value;
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        switch (action.Trim().ToLowerInvariant())
        {
            case "move":
            {
                // Only a null targetFolderId means the root; any other string, an empty one
                // included, is handed to ParseGuid.
                var target = targetFolderId is null
                    ? (Guid?)null
                    : McpToolHelper.ParseGuid(targetFolderId, nameof(targetFolderId));
                await mediator.Send(new MoveTreeItemCommand(
                    projectId, docGuid, versionGuid,
                    RequiredDocGuid(treeItemId, nameof(treeItemId), action),
                    target, userId), cancellationToken);
                // The reply echoes treeItemId and targetFolderId as the caller sent them, so a
                // root move shows targetFolderId as null.
                return JsonSerializer.Serialize(new { status = "moved", treeItemId, targetFolderId }, McpToolHelper.JsonOptions);
            }
            case "reorder":
            {
                // A null, empty or whitespace list is rejected before splitting, with its own
                // message.
                if (string.IsNullOrWhiteSpace(itemIds))
                    throw new McpContextException("itemIds is required for action 'reorder'.");

                // Each trimmed, non-empty entry is parsed as a Guid, e.g. "a1…, b2…" yields two
                // Guids in the given order; one bad entry fails the whole call, with itemIds as
                // the parameter name.
                var ordered = itemIds
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(id => McpToolHelper.ParseGuid(id, nameof(itemIds)))
                    .ToList();
                // Text made only of commas, such as ",,", passes the first check but splits into
                // nothing, so this guard catches it.
                if (ordered.Count == 0)
                    throw new McpContextException("itemIds must contain at least one ID.");

                // As with move, only a null parentFolderId selects the root level.
                var parent = parentFolderId is null
                    ? (Guid?)null
                    : McpToolHelper.ParseGuid(parentFolderId, nameof(parentFolderId));
                await mediator.Send(new ReorderTreeItemsCommand(
                    projectId, docGuid, versionGuid, parent, ordered, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "reordered", count = ordered.Count, parentFolderId }, McpToolHelper.JsonOptions);
            }
            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'move' or 'reorder'.");
        }
    }

    /// <summary>
    /// Blank or missing text gets a message naming the parameter and the action, e.g. "snapshotId
    /// is required for action 'remove'." Otherwise the value goes to ParseGuid under the same
    /// parameter name.
    /// </summary>
    private static Guid RequiredDocGuid(string? value, string paramName, string action)
        => string.IsNullOrWhiteSpace(value)
            ? throw new McpContextException($"{paramName} is required for action '{action}'.")
            : McpToolHelper.ParseGuid(value, paramName);

    /// <summary>
    /// Creates the documentation for the session project; it takes no caller arguments beyond
    /// context and returns the new documentation id with the id and number of its first version.
    /// </summary>
    [McpServerTool(Name = "create_documentation")]
    [Description("Create the documentation container for the active project, together with its first Draft version. A project has at most one documentation — call list_documentations first; creating a second one fails. Requires project context.")]
    [RequireMcpPermission("docs:write")]
    public static async Task<string> CreateDocumentation(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var result = await mediator.Send(
            new CreateDocumentationCommand(session.ProjectPublicId!.Value, orgId, userId), cancellationToken);
        return JsonSerializer.Serialize(new
        {
            status = "created",
            id = result.Id,
            versionId = result.VersionId,
            versionNumber = result.VersionNumber
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Version lifecycle by action: create, delete, set_status or approve. Only the documentation
    /// id is parsed before the switch; versionId is required, through RequiredDocGuid, for every
    /// action except create. The whole tool is gated by docs:publish.
    /// </summary>
    [McpServerTool(Name = "manage_doc_version")]
    [Description("The documentation version lifecycle. Actions: 'create' opens the next Draft version; 'delete' discards a Draft or Review version (Published and Archived ones are immutable history and cannot be discarded); 'set_status' moves a version between 'draft', 'review', 'published' and 'archived' — publish_doc_version is the dedicated shortcut for going live; 'approve' records the approval a documentation with requireApproval needs before it can be published, and only a configured approver may do it. Get versionId from list_documentations. Requires project context.")]
    [RequireMcpPermission("docs:publish")]
    public static async Task<string> ManageDocVersion(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("What to do: 'create', 'delete', 'set_status' or 'approve'")]
        string action,
        [Description("The public Id (Guid) of the doc version — required for everything but 'create'")]
        string? versionId = null,
        [Description("Target status for 'set_status': 'draft', 'review', 'published' or 'archived'")]
        string? status = null,
        [Description("Optional rowVersion (Base64) from list_documentations for optimistic concurrency on 'set_status'")]
        string? rowVersion = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var projectId = session.ProjectPublicId!.Value;
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));

        switch (action.Trim().ToLowerInvariant())
        {
            case "create":
            {
                // create sends only project, documentation and user; the reply gives the new
                // version's id and number.
                var result = await mediator.Send(new CreateDocVersionCommand(projectId, docGuid, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "created", id = result.Id, versionNumber = result.VersionNumber }, McpToolHelper.JsonOptions);
            }
            case "delete":
            {
                await mediator.Send(new DeleteDocVersionCommand(
                    projectId, docGuid, RequiredDocGuid(versionId, nameof(versionId), action), userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "deleted", id = versionId }, McpToolHelper.JsonOptions);
            }
            case "set_status":
            {
                // Checks run in argument order: versionId, then status must be present and parse
                // through ParseDocVersionStatus, then rowVersion is Base64-decoded when given; any
                // failure stops the call before the mediator.
                var result = await mediator.Send(new UpdateDocVersionStatusCommand(
                    projectId, docGuid,
                    RequiredDocGuid(versionId, nameof(versionId), action),
                    ParseDocVersionStatus(RequiredDocText(status, nameof(status), action)), userId,
                    rowVersion is not null ? Convert.FromBase64String(rowVersion) : null), cancellationToken);
                // newStatus and rowVersion come from the command result, not from the requested
                // status text.
                return JsonSerializer.Serialize(new { status = "updated", id = result.Id, newStatus = result.Status, rowVersion = result.RowVersion }, McpToolHelper.JsonOptions);
            }
            case "approve":
            {
                // approve passes only ids and the acting user; the reply echoes versionId as sent.
                await mediator.Send(new ApproveDocVersionCommand(
                    projectId, docGuid, RequiredDocGuid(versionId, nameof(versionId), action), userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "approved", id = versionId }, McpToolHelper.JsonOptions);
            }
            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'create', 'delete', 'set_status' or 'approve'.");
        }
    }

    /// <summary>
    /// Read-only summary of one version's readiness, passing through the query's status,
    /// visibility, approval, portal flag, last edit and build times, and hasUnpublishedChanges.
    /// </summary>
    [McpServerTool(Name = "get_doc_version_publish_state")]
    [Description("Whether a documentation version is ready to go live and whether the portal is showing its current content: lifecycle status, visibility, approval state, and whether anything was edited since the last successful portal build. Read this before publishing or building. Requires project context.")]
    [RequireMcpPermission("docs:read")]
    public static async Task<string> GetDocVersionPublishState(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("The public Id (Guid) of the doc version")]
        string versionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));

        var result = await mediator.Send(new GetDocVersionPublishStateQuery(
            session.ProjectPublicId!.Value, docGuid, versionGuid, orgId), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            status = result.Status,
            visibility = result.Visibility,
            approvedAt = result.ApprovedAt,
            requireApproval = result.RequireApproval,
            portalEnabled = result.PortalEnabled,
            lastContentEditedAt = result.LastContentEditedAt,
            lastSuccessfulBuildAt = result.LastSuccessfulBuildAt,
            hasUnpublishedChanges = result.HasUnpublishedChanges
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Reads a documentation's settings; the rowVersion returned here is the token
    /// update_doc_settings accepts, and approvers are mapped to user id, name and email.
    /// </summary>
    [McpServerTool(Name = "get_doc_settings")]
    [Description("Get a documentation's settings: version numbering scheme, whether publishing needs approval and who may give it, the default code languages of the samples, and how schema names are displayed. Also returns the rowVersion that update_doc_settings takes. Requires project context.")]
    [RequireMcpPermission("docs:read")]
    public static async Task<string> GetDocSettings(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));

        var result = await mediator.Send(new GetDocSettingsQuery(
            session.ProjectPublicId!.Value, docGuid, orgId), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            versioningScheme = result.VersioningScheme,
            requireApproval = result.RequireApproval,
            approvers = result.Approvers.Select(a => new { userId = a.UserPublicId, name = a.Name, email = a.Email }),
            defaultCodeLanguages = result.DefaultCodeLanguages,
            schemaDisplayNames = result.SchemaDisplayNames,
            schemaDisplayNamePrefix = result.SchemaDisplayNamePrefix,
            rowVersion = result.RowVersion
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Edits settings in two mediator calls: it reads the current settings, merges in whichever
    /// arguments were given, and sends the complete set in one UpdateDocSettingsCommand.
    /// </summary>
    [McpServerTool(Name = "update_doc_settings")]
    [Description("Change a documentation's settings. Every field you omit keeps its current value — the tool reads the present state first, because the underlying command replaces all of them at once. approverUserIds replaces the approver list wholesale; pass an empty string to clear it. Requires project context.")]
    [RequireMcpPermission("docs:write")]
    public static async Task<string> UpdateDocSettings(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The public Id (Guid) of the documentation")]
        string documentationId,
        [Description("Version numbering: 'semantic' (v1.0.0), 'simple' (v1), 'dateBased' or 'custom'")]
        string? versioningScheme = null,
        [Description("Whether a version needs an approval before it can be published")]
        bool? requireApproval = null,
        [Description("User Ids (Guids) allowed to approve, comma-separated — replaces the whole list; empty string clears it")]
        string? approverUserIds = null,
        [Description("Default code sample languages, comma-separated (e.g. 'curl,javascript,python')")]
        string? defaultCodeLanguages = null,
        [Description("How schema names render: 'short' (default), 'full', or 'stripPrefix'")]
        string? schemaDisplayNames = null,
        [Description("Prefix to strip when schemaDisplayNames is 'stripPrefix'")]
        string? schemaDisplayNamePrefix = null,
        [Description("Optional rowVersion (Base64) from get_doc_settings for optimistic concurrency")]
        string? rowVersion = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var projectId = session.ProjectPublicId!.Value;
        var docGuid = McpToolHelper.ParseGuid(documentationId, nameof(documentationId));

        // The read comes first because the command needs every setting; the result supplies each
        // value the caller omitted.
        var current = await mediator.Send(new GetDocSettingsQuery(projectId, docGuid, orgId), cancellationToken);

        // null keeps the stored approvers; any string replaces the list, e.g. "" or ", " gives an
        // empty list and clears it, and "g1,g2" gives two Guids. A malformed entry fails through
        // ParseGuid under approverUserIds.
        IReadOnlyList<Guid> approvers = approverUserIds is null
            ? current.Approvers.Select(a => a.UserPublicId).ToList()
            : approverUserIds
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(id => McpToolHelper.ParseGuid(id, nameof(approverUserIds)))
                .ToList();

        // versioningScheme is parsed only when supplied; defaultCodeLanguages is forwarded as one
        // comma-separated string, not split, and the schema name fields keep the current values
        // when omitted.
        var result = await mediator.Send(new UpdateDocSettingsCommand(
            projectId, docGuid,
            versioningScheme is not null ? ParseVersioningScheme(versioningScheme) : current.VersioningScheme,
            requireApproval ?? current.RequireApproval,
            approvers,
            defaultCodeLanguages ?? current.DefaultCodeLanguages,
            orgId, userId,
            rowVersion is not null ? Convert.FromBase64String(rowVersion) : null,
            SchemaDisplayNames: schemaDisplayNames ?? current.SchemaDisplayNames,
            SchemaDisplayNamePrefix: schemaDisplayNamePrefix ?? current.SchemaDisplayNamePrefix), cancellationToken);

        // The reply shows the scheme, the approval flag and the new rowVersion from the result.
        return JsonSerializer.Serialize(new
        {
            status = "updated",
            versioningScheme = result.VersioningScheme,
            requireApproval = result.RequireApproval,
            rowVersion = result.RowVersion
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Trims and lowercases before matching, so "Published" and " published " both map; any other
    /// text throws McpContextException quoting the input as sent.
    /// </summary>
    private static DocVersionStatus ParseDocVersionStatus(string status)
        => status.Trim().ToLowerInvariant() switch
        {
            "draft" => DocVersionStatus.Draft,
            "review" => DocVersionStatus.Review,
            "published" => DocVersionStatus.Published,
            "archived" => DocVersionStatus.Archived,
            _ => throw new McpContextException(
                $"Invalid status '{status}'. Use 'draft', 'review', 'published' or 'archived'.")
        };

    /// <summary>
    /// The match key is the lowercased scheme name, so "dateBased" becomes "datebased"; anything
    /// else throws with the accepted spellings.
    /// </summary>
    private static VersionNumberingScheme ParseVersioningScheme(string scheme)
        => scheme.Trim().ToLowerInvariant() switch
        {
            "semantic" => VersionNumberingScheme.Semantic,
            "simple" => VersionNumberingScheme.Simple,
            "datebased" => VersionNumberingScheme.DateBased,
            "custom" => VersionNumberingScheme.Custom,
            _ => throw new McpContextException(
                $"Invalid versioningScheme '{scheme}'. Use 'semantic', 'simple', 'dateBased' or 'custom'.")
        };

    /// <summary>
    /// Rejects null, empty and whitespace-only input with a message naming the parameter and
    /// action; a valid value is returned untrimmed, e.g. " x " comes back with its spaces.
    /// </summary>
    private static string RequiredDocText(string? value, string paramName, string action)
        => string.IsNullOrWhiteSpace(value)
            ? throw new McpContextException($"{paramName} is required for action '{action}'.")
            : value;

}
