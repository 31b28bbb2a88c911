/*
 * Exposes notification reading, notification preferences and webhook management as static MCP
 * tools that each return a JSON string. Every tool resolves the caller's session and runs the
 * org-context check first. It then takes user and organization IDs from the session or the
 * current-user service, and normalizes its arguments by clamping counts, parsing GUIDs, splitting
 * comma lists and checking category names. Next it sends one MediatR query or command, or two in
 * update_webhook, and serializes an anonymous object with the shared McpToolHelper.JsonOptions.
 * The private helpers at the end parse category input and shape the preference and webhook replies
 * so that several tools answer in the same form. No state is kept between calls beyond the
 * injected services.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Notifications.Application.Commands.CreateWebhook;
using Qualetro.Modules.Notifications.Application.Commands.DeleteWebhook;
using Qualetro.Modules.Notifications.Application.Commands.MarkAllNotificationsAsRead;
using Qualetro.Modules.Notifications.Application.Commands.MarkNotificationAsRead;
using Qualetro.Modules.Notifications.Application.Commands.RegenerateWebhookSecret;
using Qualetro.Modules.Notifications.Application.Commands.TestWebhook;
using Qualetro.Modules.Notifications.Application.Commands.ToggleWebhook;
using Qualetro.Modules.Notifications.Application.Commands.UpdateNotificationPreferences;
using Qualetro.Modules.Notifications.Application.Commands.UpdateOrgNotificationDefaults;
using Qualetro.Modules.Notifications.Application.Commands.UpdateWebhook;
using Qualetro.Modules.Notifications.Application.Queries.GetNotificationPreferences;
using Qualetro.Modules.Notifications.Application.Queries.GetNotifications;
using Qualetro.Modules.Notifications.Application.Queries.GetOrgNotificationDefaults;
using Qualetro.Modules.Notifications.Application.Queries.GetWebhookById;
using Qualetro.Modules.Notifications.Application.Queries.GetWebhookDeliveries;
using Qualetro.Modules.Notifications.Application.Queries.GetWebhooks;
using Qualetro.Modules.Notifications.Domain.Enums;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// MCP tools for notifications and webhooks.
/// Notifications use user+org context; webhook management requires org admin context.
/// </summary>
[McpServerToolType]
public class NotificationTools
{
    /// <summary>
    /// Returns one page of the caller's notifications. totalCount and unreadCount come from the
    /// query result, not from the page, so they describe the whole set even when the page is short
    /// or empty.
    /// </summary>
    [McpServerTool(Name = "list_notifications"), Description("Get notifications for the authenticated user in the active organization. Supports filtering for unread only and pagination. Returns notifications with type, title, message, action URL, and read status. Requires organization context (call set_context first).")]
    public static async Task<string> ListNotifications(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("If true, return only unread notifications (default true)")] bool unreadOnly = true,
        [Description("Number of notifications to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of notifications to return (default 20, max 100)")] int take = 20,
        CancellationToken cancellationToken = default)
    {
        // Session lookup and the org-context check come first in every tool of this class, so the
        // check runs before any argument is parsed or any request reaches the mediator.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        // The session's own IDs take precedence. The current-user service is asked only when the
        // session value is null, so a context set on the session overrides the ambient one.
        var userId = session.UserId ?? currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // take is forced into 1..100, so 0 or -5 becomes 1 and 500 becomes 100. skip is forwarded
        // unchanged.
        take = Math.Clamp(take, 1, 100);

        var result = await mediator.Send(new GetNotificationsQuery(userId, orgId, unreadOnly, skip, take), cancellationToken);

        // The reply echoes skip and the clamped take. A caller that asked for 500 therefore sees
        // take = 100 and can compute the next offset from the value actually used.
        var response = new
        {
            items = result.Items.Select(n => new
            {
                id = n.Id,
                type = n.Type,
                title = n.Title,
                message = n.Message,
                actionUrl = n.ActionUrl,
                projectName = n.ProjectName,
                isRead = n.IsRead,
                createdAt = n.CreatedAt
            }),
            totalCount = result.TotalCount,
            unreadCount = result.UnreadCount,
            skip,
            take
        };

        // Each tool serializes with the same McpToolHelper.JsonOptions, so every reply is written
        // with the same serializer settings.
        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Marks a single notification. Only the user ID and the notification GUID go into the command;
    /// the organization ID is not read here, although the org-context check still runs.
    /// </summary>
    [McpServerTool(Name = "mark_notification_read"), Description("Mark one notification as read. Get the id from list_notifications. Requires organization context (call set_context first).")]
    public static async Task<string> MarkNotificationRead(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the notification")] string notificationId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        var userId = session.UserId ?? currentUser.GetRequiredUserId();
        // The ID is parsed only after the context check, so a call without context fails on
        // context before the GUID text is looked at.
        var notificationGuid = McpToolHelper.ParseGuid(notificationId, nameof(notificationId));

        await mediator.Send(new MarkNotificationAsReadCommand(userId, notificationGuid), cancellationToken);

        // The reply echoes the parsed GUID rather than the raw input string.
        return JsonSerializer.Serialize(new { status = "read", notificationId = notificationGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Sends both the user and the organization ID to the command. The reply is the fixed status
    /// allRead and carries no count of changed notifications.
    /// </summary>
    [McpServerTool(Name = "mark_all_notifications_read"), Description("Mark EVERY unread notification of the authenticated user in the active organization as read. This cannot be undone — to clear a single one use mark_notification_read. Requires organization context (call set_context first).")]
    public static async Task<string> MarkAllNotificationsRead(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        var userId = session.UserId ?? currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        await mediator.Send(new MarkAllNotificationsAsReadCommand(userId, orgId), cancellationToken);

        return JsonSerializer.Serialize(new { status = "allRead" }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Reads either the caller's preferences or the organization defaults, and returns both in one
    /// shape with the category count added.
    /// </summary>
    [McpServerTool(Name = "get_notification_preferences"), Description("Read notification preferences per category. scope 'user' (default) returns your own settings, where isUserOverride tells you whether a category follows the organization default or your own choice; scope 'org' returns the organization defaults. Requires organization context.")]
    public static async Task<string> GetNotificationPreferences(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Whose settings to read: 'user' (default) or 'org'")] string scope = "user",
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        var userId = session.UserId ?? currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        IReadOnlyList<Qualetro.Modules.Notifications.Contracts.Dtos.CategoryPreferenceDto> categories;
        // scope is compared after ToLowerInvariant, so 'User' and 'ORG' are accepted. Any other
        // value, an empty string included, throws McpContextException before anything is sent to
        // the mediator.
        switch (scope.ToLowerInvariant())
        {
            case "user":
                // The 'user' branch sends both IDs. The 'org' branch sends only the organization
                // ID and leaves userId unused.
                categories = (await mediator.Send(new GetNotificationPreferencesQuery(userId, orgId), cancellationToken)).Categories;
                break;
            case "org":
                categories = (await mediator.Send(new GetOrgNotificationDefaultsQuery(orgId), cancellationToken)).Categories;
                break;
            default:
                throw new McpContextException($"Invalid scope '{scope}'. Use 'user' or 'org'.");
        }

        // scope is echoed in lower case, IsCustomized is exposed as isUserOverride, and count is
        // the number of categories in the list returned.
        var response = new
        {
            scope = scope.ToLowerInvariant(),
            categories = categories.Select(c => new
            {
                category = c.Category,
                inAppEnabled = c.InAppEnabled,
                emailEnabled = c.EmailEnabled,
                isUserOverride = c.IsCustomized
            }),
            count = categories.Count
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Applies the caller's per-category settings and optional override resets in one command,
    /// after validating both inputs locally.
    /// </summary>
    [McpServerTool(Name = "update_notification_preferences"), Description("Set YOUR notification preferences for one or more categories. Categories you do not mention keep their current setting. Use resetCategories to drop your override so a category follows the organization default again — an entry in categoriesJson can only set an override, never remove one. Valid categories: api_design, testing, project, mock_server, style_guide, team, portal, monitoring, security, billing, deprecation.")]
    public static async Task<string> UpdateNotificationPreferences(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("JSON array of category settings. Each item: { \"category\": string, \"inAppEnabled\": bool, \"emailEnabled\": bool }.")] string categoriesJson,
        [Description("Comma-separated categories whose personal override should be removed")] string? resetCategories = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        var userId = session.UserId ?? currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // categoriesJson must hold at least one entry, so even a call that only wants to reset
        // overrides must pass a non-empty, valid array.
        var categories = ParseCategoryUpdates(categoriesJson);
        // When resetCategories is omitted or blank, null rather than an empty list goes to the
        // command.
        var resetList = ParseCategoryList(resetCategories, nameof(resetCategories));

        var result = await mediator.Send(
            new UpdateNotificationPreferencesCommand(userId, orgId, categories, resetList),
            cancellationToken);

        // The reply reuses SerializePreferences with the categories the command returns. Its shape
        // matches get_notification_preferences but has a status and no count.
        return SerializePreferences("updated", "user", result.Categories);
    }

    /// <summary>
    /// Org-wide counterpart of update_notification_preferences. It needs only the organization ID,
    /// takes no reset list, and carries the org:manage-settings permission attribute.
    /// </summary>
    [McpServerTool(Name = "update_org_notification_defaults"), Description("Set the organization-wide notification defaults per category. They apply to every member who has not overridden the category for themselves. Categories you do not mention keep their current setting. Valid categories: api_design, testing, project, mock_server, style_guide, team, portal, monitoring, security, billing, deprecation."), RequireMcpPermission("org:manage-settings")]
    public static async Task<string> UpdateOrgNotificationDefaults(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("JSON array of category defaults. Each item: { \"category\": string, \"inAppEnabled\": bool, \"emailEnabled\": bool }.")] string categoriesJson,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // The same parser and category check as the user tool apply, so an empty array or an
        // unknown category is rejected before the command is sent.
        var category = ParseCategoryUpdates(categoriesJson);

        var result = await mediator.Send(new UpdateOrgNotificationDefaultsCommand(orgId, category), cancellationToken);

        return SerializePreferences("updated", "org", result.Categories);
    }

    /// <summary>
    /// Lists one page of the organization's webhooks, optionally narrowed to one project. The reply
    /// carries no secrets.
    /// </summary>
    [McpServerTool(Name = "list_webhooks"), Description("List configured webhooks for the organization, optionally filtered by project. Returns webhook details including URL, subscribed events, and enabled status. Only accessible by organization admins and owners. Requires organization context (call set_context first)."), RequireMcpPermission("notifications:read")]
    public static async Task<string> ListWebhooks(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Optional project public Id (Guid) to filter webhooks by project")] string? projectId = null,
        [Description("Number of webhooks to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of webhooks to return (default 50, max 100)")] int take = 50,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // A null projectId means no project filter. Any non-null string, even an empty one, goes
        // through ParseGuid.
        Guid? projectGuid = projectId == null
            ? null
            : McpToolHelper.ParseGuid(projectId, nameof(projectId));

        // Page size is clamped to 1..100, with 50 as the default, exactly as in the delivery
        // listing.
        take = Math.Clamp(take, 1, 100);

        var result = await mediator.Send(new GetWebhooksQuery(orgId, projectGuid, skip, take), cancellationToken);

        var response = new
        {
            items = result.Items.Select(w => new
            {
                id = w.Id,
                name = w.Name,
                description = w.Description,
                url = w.Url,
                events = w.Events,
                isEnabled = w.IsEnabled,
                maxRetries = w.MaxRetries,
                scope = w.Scope,
                projectId = w.ProjectId,
                createdAt = w.CreatedAt,
                modifiedAt = w.ModifiedAt
            }),
            totalCount = result.TotalCount,
            skip,
            take
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Creates a webhook from comma-separated events and returns it once together with its signing
    /// secret.
    /// </summary>
    [McpServerTool(Name = "create_webhook"), Description("Create a new webhook to receive event notifications via HTTP POST. Subscribe to events like spec.published, test.failed, portal.build.completed, etc. Returns the created webhook with its signing secret (shown only once — save it!). Only accessible by organization admins and owners. Requires organization context (call set_context first)."), RequireMcpPermission("notifications:manage")]
    public static async Task<string> CreateWebhook(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Human-readable name for the webhook")] string name,
        [Description("Target URL for webhook delivery (must be HTTPS)")] string url,
        [Description("Comma-separated event types to subscribe to (e.g., 'spec.published,test.failed,portal.build.completed')")] string events,
        [Description("Optional description")] string? description = null,
        [Description("Optional project public Id (Guid) to scope the webhook to a specific project")] string? projectId = null,
        [Description("Maximum retry attempts on delivery failure (default 3, max 10)")] int maxRetries = 3,
        [Description("Whether the webhook should be active immediately (default true)")] bool isEnabled = true,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // The acting user always comes from the current-user service in the webhook tools, never
        // from the session, while the organization still prefers the session value.
        var userId = currentUser.GetRequiredUserId();

        Guid? projectGuid = projectId == null
            ? null
            : McpToolHelper.ParseGuid(projectId, nameof(projectId));

        // Entries are trimmed and empty ones dropped. 'spec.published, ,test.failed' becomes
        // [spec.published, test.failed], while ',,' becomes an empty array and is rejected just
        // below.
        var eventArray = events.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (eventArray.Length == 0)
            throw new McpContextException("At least one event type is required.");

        // Retries are forced into 0..10, so 15 becomes 10 and -1 becomes 0. Zero is allowed,
        // unlike take in the listing tools.
        maxRetries = Math.Clamp(maxRetries, 0, 10);

        var result = await mediator.Send(
            new CreateWebhookCommand(orgId, projectGuid, name, description, url, eventArray, maxRetries, isEnabled, userId),
            cancellationToken);

        // Besides regenerate_webhook_secret, this is the only reply in this class that includes
        // the secret. The listing, update and toggle replies leave it out.
        var response = new
        {
            id = result.Id,
            name = result.Name,
            description = result.Description,
            url = result.Url,
            secret = result.Secret,
            events = result.Events,
            isEnabled = result.IsEnabled,
            maxRetries = result.MaxRetries,
            scope = result.Scope,
            projectId = result.ProjectId,
            createdAt = result.CreatedAt
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Triggers a test delivery and returns the resulting delivery record.
    /// </summary>
    [McpServerTool(Name = "test_webhook"), Description("Send a test payload to a webhook to verify its configuration. Returns the delivery result including HTTP status code, delivery status, and any errors. Only accessible by organization admins and owners. Requires organization context (call set_context first)."), RequireMcpPermission("notifications:manage")]
    public static async Task<string> TestWebhook(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("The public Id (Guid) of the webhook to test")] string webhookId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        var webhookGuid = McpToolHelper.ParseGuid(webhookId, nameof(webhookId));

        // The organization, the webhook GUID and the acting user all travel in the command. The
        // reply copies the delivery fields through as the command returns them.
        var result = await mediator.Send(new TestWebhookCommand(orgId, webhookGuid, userId), cancellationToken);

        var response = new
        {
            id = result.Id,
            webhookId = result.WebhookId,
            eventType = result.EventType,
            status = result.Status,
            attempts = result.Attempts,
            httpStatusCode = result.HttpStatusCode,
            errorMessage = result.ErrorMessage,
            deliveredAt = result.DeliveredAt,
            createdAt = result.CreatedAt
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Rewrites the editable fields of a webhook. The attribute lists both notifications:read and
    /// notifications:manage.
    /// </summary>
    [McpServerTool(Name = "update_webhook"), Description("Update a webhook's name, description, target URL, subscribed events, and retry count. Pass the current values for fields you don't want to change; use 'toggle_webhook' to enable/disable. Only accessible by organization admins and owners. Requires organization context (call set_context first)."), RequireMcpPermission("notifications:read", "notifications:manage")]
    public static async Task<string> UpdateWebhook(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("The public Id (Guid) of the webhook to update")] string webhookId,
        [Description("Human-readable name for the webhook")] string name,
        [Description("Target URL for webhook delivery (must be HTTPS)")] string url,
        [Description("Comma-separated event types to subscribe to (e.g., 'spec.published,test.failed')")] string events,
        [Description("Optional description")] string? description = null,
        [Description("Maximum retry attempts on delivery failure (default 3, max 10)")] int maxRetries = 3,
        CancellationToken cancellationToken = default)
    {
        // Every editable field is sent on each call. An omitted description reaches the command as
        // null and an omitted maxRetries as 3; the enabled state is not part of this command.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        var webhookGuid = McpToolHelper.ParseGuid(webhookId, nameof(webhookId));

        // Events and retries are validated and clamped the same way as in create_webhook, before
        // the webhook is looked up.
        var eventArray = events.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (eventArray.Length == 0)
            throw new McpContextException("At least one event type is required.");

        maxRetries = Math.Clamp(maxRetries, 0, 10);

        // The current webhook is read only to carry its Provider into the update. If the lookup
        // returns null, null is passed as the provider.
        var current = await mediator.Send(new GetWebhookByIdQuery(orgId, webhookGuid), cancellationToken);

        var result = await mediator.Send(
            new UpdateWebhookCommand(orgId, webhookGuid, name, description, url, eventArray, maxRetries, userId, current?.Provider),
            cancellationToken);

        // SerializeWebhook leaves out createdAt and the secret.
        return SerializeWebhook("updated", result);
    }

    /// <summary>
    /// Sets the enabled flag of one webhook and returns the webhook without its secret.
    /// </summary>
    [McpServerTool(Name = "toggle_webhook"), Description("Enable or disable a webhook without changing its configuration. Only accessible by organization admins and owners. Requires organization context (call set_context first)."), RequireMcpPermission("notifications:manage")]
    public static async Task<string> ToggleWebhook(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("The public Id (Guid) of the webhook to enable or disable")] string webhookId,
        [Description("True to enable the webhook, false to disable it")] bool enable,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        var webhookGuid = McpToolHelper.ParseGuid(webhookId, nameof(webhookId));

        var result = await mediator.Send(new ToggleWebhookCommand(orgId, webhookGuid, enable, userId), cancellationToken);

        // The status word follows the requested value of enable, 'enabled' or 'disabled', not the
        // state read back from the result.
        return SerializeWebhook(enable ? "enabled" : "disabled", result);
    }

    /// <summary>
    /// Deletes a webhook by GUID within the organization.
    /// </summary>
    [McpServerTool(Name = "delete_webhook"), Description("Delete a webhook. Only accessible by organization admins and owners. Requires organization context (call set_context first)."), RequireMcpPermission("notifications:manage")]
    public static async Task<string> DeleteWebhook(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("The public Id (Guid) of the webhook to delete")] string webhookId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        var webhookGuid = McpToolHelper.ParseGuid(webhookId, nameof(webhookId));

        // The command returns nothing here, so the reply is built only from the parsed GUID.
        await mediator.Send(new DeleteWebhookCommand(orgId, webhookGuid, userId), cancellationToken);

        return JsonSerializer.Serialize(new { status = "deleted", webhookId = webhookGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Lists one page of delivery records for one webhook, including lastAttemptAt, which the
    /// test_webhook reply does not carry.
    /// </summary>
    [McpServerTool(Name = "list_webhook_deliveries"), Description("List delivery attempts of one webhook — event type, status, attempt count, HTTP status and error message. This is where you look when a webhook 'does not fire'. Get the webhookId from list_webhooks. Requires organization context."), RequireMcpPermission("notifications:read")]
    public static async Task<string> ListWebhookDeliveries(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the webhook")] string webhookId,
        [Description("Number of deliveries to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of deliveries to return (default 50, max 100)")] int take = 50,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var webhookGuid = McpToolHelper.ParseGuid(webhookId, nameof(webhookId));

        // Same 1..100 clamp as list_webhooks. skip is forwarded unchanged.
        take = Math.Clamp(take, 1, 100);

        var result = await mediator.Send(new GetWebhookDeliveriesQuery(orgId, webhookGuid, skip, take), cancellationToken);

        var response = new
        {
            items = result.Items.Select(d => new
            {
                id = d.Id,
                eventType = d.EventType,
                status = d.Status,
                attempts = d.Attempts,
                httpStatusCode = d.HttpStatusCode,
                errorMessage = d.ErrorMessage,
                lastAttemptAt = d.LastAttemptAt,
                deliveredAt = d.DeliveredAt,
                createdAt = d.CreatedAt
            }),
            totalCount = result.TotalCount,
            skip,
            take
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Replaces a webhook's signing secret and returns the new one.
    /// </summary>
    [McpServerTool(Name = "regenerate_webhook_secret"), Description("Issue a new HMAC signing secret for a webhook and return it. The old secret stops working immediately, so the receiver must be updated — deliveries fail signature verification until it is. The secret is shown only here; save it. Requires organization context."), RequireMcpPermission("notifications:manage")]
    public static async Task<string> RegenerateWebhookSecret(
        McpServer server, McpSessionStore sessionStore,
        ICurrentUserService currentUser, IMediator mediator,
        [Description("Public ID (GUID) of the webhook")] string webhookId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();
        var webhookGuid = McpToolHelper.ParseGuid(webhookId, nameof(webhookId));

        var result = await mediator.Send(new RegenerateWebhookSecretCommand(orgId, webhookGuid, userId), cancellationToken);

        // The reply carries only the identifying fields, the URL and the new secret, under the
        // status regenerated.
        var response = new
        {
            status = "regenerated",
            id = result.Id,
            name = result.Name,
            url = result.Url,
            secret = result.Secret
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Turns categoriesJson into update records with the shared JSON options. One bad entry fails
    /// the whole list before anything reaches the mediator, and both update tools depend on this
    /// all-or-nothing check.
    /// </summary>
    private static List<CategoryPreferenceUpdate> ParseCategoryUpdates(string json)
    {
        List<CategoryPreferenceUpdate>? categories;
        try
        {
            categories = JsonSerializer.Deserialize<List<CategoryPreferenceUpdate>>(json, McpToolHelper.JsonOptions);
        }
        catch (JsonException ex)
        {
            // Only JsonException is translated here. The parser's message is appended so the
            // caller can see where the JSON went wrong.
            throw new McpContextException(
                $"Invalid categoriesJson: could not parse as a JSON array of category settings. {ex.Message}");
        }

        // The literal null and the empty array [] both parse without error, so they are rejected
        // here as empty.
        if (categories is null || categories.Count == 0)
            throw new McpContextException("Invalid categoriesJson: expected a non-empty JSON array of category settings.");

        // Each entry's category must be one of NotificationCategory.All. A blank or unknown name
        // in any entry throws.
        foreach (var category in categories)
            RequireKnownCategory(category.Category, "categoriesJson");

        return categories;
    }

    /// <summary>
    /// Splits a comma list into trimmed, non-empty category names and checks each one. Null or
    /// whitespace yields null. A value made only of commas, such as ', ,', yields an empty list
    /// instead. 'team, billing' yields [team, billing].
    /// </summary>
    private static List<string>? ParseCategoryList(string? value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var list = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        foreach (var category in list)
            RequireKnownCategory(category, paramName);
        return list;
    }

    /// <summary>
    /// Blank names are rejected before the membership test. The error message names the parameter
    /// and lists every entry of NotificationCategory.All.
    /// </summary>
    private static void RequireKnownCategory(string category, string paramName)
    {
        if (!string.IsNullOrWhiteSpace(category) && NotificationCategory.All.Contains(category))
            return;

        throw new McpContextException(
            $"Invalid category '{category}' in {paramName}. Valid categories: {string.Join(", ", NotificationCategory.All)}.");
    }

    /// <summary>
    /// Shapes the reply of both preference update tools: the fixed status and scope, then each
    /// category with IsCustomized exposed as isUserOverride. It uses the same mapping as
    /// get_notification_preferences but omits count.
    /// </summary>
    private static string SerializePreferences(
        string status,
        string scope,
        IEnumerable<Qualetro.Modules.Notifications.Contracts.Dtos.CategoryPreferenceDto> categories)
    {
        var response = new
        {
            status,
            scope,
            categories = categories.Select(c => new
            {
                category = c.Category,
                inAppEnabled = c.InAppEnabled,
                emailEnabled = c.EmailEnabled,
                isUserOverride = c.IsCustomized
            })
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Shared by update_webhook and toggle_webhook. It carries modifiedAt but neither createdAt nor
    /// the secret.
    /// </summary>
    private static string SerializeWebhook(string status, Qualetro.Modules.Notifications.Contracts.Dtos.WebhookDto webhook)
    {
        var response = new
        {
            status,
            id = webhook.Id,
            name = webhook.Name,
            description = webhook.Description,
            url = webhook.Url,
            events = webhook.Events,
            isEnabled = webhook.IsEnabled,
            maxRetries = webhook.MaxRetries,
            scope = webhook.Scope,
            projectId = webhook.ProjectId,
            modifiedAt = webhook.ModifiedAt
        };

        return JsonSerializer.Serialize(response, McpToolHelper.JsonOptions);
    }
}
