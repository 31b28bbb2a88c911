using System.ComponentModel;
using System.Text.Json;

using MediatR;

using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

using Qualetro.Mcp.Tools;
using Qualetro.Modules.ApiDesign.Application.Queries.ExportApiSpec;
using Qualetro.Modules.ApiDesign.Application.Queries.ExportSpecVersion;
using Qualetro.Modules.ApiDesign.Application.Queries.GenerateStructuredChangelog;
using Qualetro.Modules.ApiDesign.Application.Queries.GetApiSpecById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpoints;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSchemas;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSpecVersions;
using Qualetro.Modules.ApiDesign.Application.Queries.ValidateSpecStyleGuide;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Resources;

/// <summary>
/// Static handlers discovered through the resource-type attribute, with their services supplied as
/// method parameters.
/// </summary>
[McpServerResourceType]
public class SpecResources
{
    /// <summary>
    /// Exports the whole spec in YAML format. The export query takes the project, spec and user,
    /// but no organization id.
    /// </summary>
    [McpServerResource(UriTemplate = "qualetro://specs/{specId}", Name = "API Specification", MimeType = "application/x-yaml")]
    [Description("Complete API specification exported as OpenAPI YAML")]
    public static async Task<ResourceContents> GetSpec(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        string specId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // This check has to come before ProjectPublicId!.Value is read below, since the
        // null-forgiving operator adds no runtime check.
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        // result.Content is already the rendered YAML text, so it is passed through without
        // serialization.
        var result = await mediator.Send(new ExportApiSpecQuery(session.ProjectPublicId!.Value, specGuid, SpecificationFormat.Yaml, userId), cancellationToken);

        var textResource = new TextResourceContents
        {
            Uri = $"qualetro://specs/{specId}",
            MimeType = "application/x-yaml",
            Text = result.Content,
        };

        // Every handler in this class returns through WithCacheMeta, including the empty changelog
        // case.
        return McpToolHelper.WithCacheMeta(textResource);
    }

    /// <summary>
    /// Serializes the endpoint query result as JSON. This query, unlike the export, also needs the
    /// organization id, which the session supplies when it has one and the current user supplies
    /// otherwise.
    /// </summary>
    [McpServerResource(UriTemplate = "qualetro://specs/{specId}/endpoints", Name = "Spec Endpoints", MimeType = "application/json")]
    [Description("All endpoints of an API specification with method, path, summary, and parameters")]
    public static async Task<ResourceContents> GetEndpoints(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        string specId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        // The fourth argument is passed as null.
        var result = await mediator.Send(new GetEndpointsQuery(orgId, session.ProjectPublicId!.Value, specGuid, null, userId), cancellationToken);

        var textResource = new TextResourceContents
        {
            Uri = $"qualetro://specs/{specId}/endpoints",
            MimeType = "application/json",
            Text = JsonSerializer.Serialize(result, McpToolHelper.JsonOptions),
        };

        return McpToolHelper.WithCacheMeta(textResource);
    }

    /// <summary>
    /// Mirrors GetEndpoints with the schema query: the same id resolution, the same null fourth
    /// argument and the same JSON wrapping.
    /// </summary>
    [McpServerResource(UriTemplate = "qualetro://specs/{specId}/schemas", Name = "Spec Schemas", MimeType = "application/json")]
    [Description("All schemas (data models) defined in an API specification")]
    public static async Task<ResourceContents> GetSchemas(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        string specId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        var result = await mediator.Send(new GetSchemasQuery(orgId, session.ProjectPublicId!.Value, specGuid, null, userId), cancellationToken);

        var textResource = new TextResourceContents
        {
            Uri = $"qualetro://specs/{specId}/schemas",
            MimeType = "application/json",
            Text = JsonSerializer.Serialize(result, McpToolHelper.JsonOptions),
        };

        return McpToolHelper.WithCacheMeta(textResource);
    }

    /// <summary>
    /// Two-step lookup: one version is fetched, then a structured changelog is generated for that
    /// version's Id.
    /// </summary>
    [McpServerResource(UriTemplate = "qualetro://specs/{specId}/changelog", Name = "Spec Changelog", MimeType = "application/json")]
    [Description("Structured changelog of the latest version showing breaking, non-breaking, and deprecated changes")]
    public static async Task<ResourceContents> GetChangelog(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        string specId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        // Get the latest version to show changelog
        var versions = await mediator.Send(new GetSpecVersionsQuery(orgId, session.ProjectPublicId!.Value, specGuid, userId, 0, 1), cancellationToken);

        // A spec with no versions is not an error. The resource still resolves, as a JSON object
        // with a single message field, for example {"message":"No versions found for this
        // specification."}, with property naming set by JsonOptions.
        if (versions.Items.Count == 0)
        {
            var emptyResource = new TextResourceContents
            {
                Uri = $"qualetro://specs/{specId}/changelog",
                MimeType = "application/json",
                Text = JsonSerializer.Serialize(new { message = "No versions found for this specification." }, McpToolHelper.JsonOptions),
            };
            return McpToolHelper.WithCacheMeta(emptyResource);
        }

        // The first item is the only one requested, so it is the version the changelog is built
        // for.
        var latestVersion = versions.Items[0];
        // The version's Id comes from the list result, so the client never supplies a version id
        // for this resource.
        var changelog = await mediator.Send(new GenerateStructuredChangelogQuery(orgId, session.ProjectPublicId!.Value, specGuid, latestVersion.Id, userId), cancellationToken);

        var textResource = new TextResourceContents
        {
            Uri = $"qualetro://specs/{specId}/changelog",
            MimeType = "application/json",
            Text = JsonSerializer.Serialize(changelog, McpToolHelper.JsonOptions),
        };

        return McpToolHelper.WithCacheMeta(textResource);
    }

    /// <summary>
    /// Runs the style guide validation query and returns its report as JSON. No user id is
    /// resolved, because the query takes only org, project and spec.
    /// </summary>
    [McpServerResource(UriTemplate = "qualetro://specs/{specId}/validation-report", Name = "Spec Validation Report", MimeType = "application/json")]
    [Description("Style guide validation report with violations grouped by severity")]
    public static async Task<ResourceContents> GetValidationReport(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        string specId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var result = await mediator.Send(new ValidateSpecStyleGuideQuery(orgId, session.ProjectPublicId!.Value, specGuid), cancellationToken);

        var textResource = new TextResourceContents
        {
            Uri = $"qualetro://specs/{specId}/validation-report",
            MimeType = "application/json",
            Text = JsonSerializer.Serialize(result, McpToolHelper.JsonOptions),
        };

        return McpToolHelper.WithCacheMeta(textResource);
    }

    /// <summary>
    /// Exports one stored version as YAML. Both ids come from the URI template.
    /// </summary>
    [McpServerResource(UriTemplate = "qualetro://specs/{specId}/versions/{versionId}", Name = "Spec Version", MimeType = "application/x-yaml")]
    [Description("A specific version of an API specification exported as OpenAPI YAML")]
    public static async Task<ResourceContents> GetSpecVersion(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        string specId,
        string versionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        // specId is parsed first, so when both ids are malformed the spec id is the one reported.
        var versionGuid = McpToolHelper.ParseGuid(versionId, nameof(versionId));
        // Unlike the changelog path, the version is chosen by the caller, and this query takes no
        // organization id.
        var result = await mediator.Send(new ExportSpecVersionQuery(session.ProjectPublicId!.Value, specGuid, versionGuid, SpecificationFormat.Yaml, userId), cancellationToken);

        var textResource = new TextResourceContents
        {
            Uri = $"qualetro://specs/{specId}/versions/{versionId}",
            MimeType = "application/x-yaml",
            Text = result.Content,
        };

        return McpToolHelper.WithCacheMeta(textResource);
    }
}
