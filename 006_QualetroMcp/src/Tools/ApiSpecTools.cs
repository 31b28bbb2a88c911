/*
 * Exposes API specification management as MCP tools. Each tool that touches stored data first
 * resolves the caller's MCP session and checks that a project or organization context is set, then
 * parses its string arguments into GUIDs and enums. It then sends one or more MediatR queries or
 * commands and serializes a reduced anonymous object to JSON with the shared options. The
 * organization id comes from the session when present and otherwise from the current user. Invalid
 * scope, mode, OpenAPI version or format strings raise McpContextException before any command
 * runs, except the mode check in validate_spec, which runs after an export.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using Microsoft.Extensions.AI;
using ModelContextProtocol.Server;
using Qualetro.Modules.ApiDesign.Application.Queries.ValidateApiSpec;
using Qualetro.Modules.ApiDesign.Application.Queries.ValidateSpecImport;
using Qualetro.Modules.ApiDesign.Application.Commands.ImportApiSpec;
using Qualetro.Modules.ApiDesign.Application.Queries.ExportApiSpec;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDocSettings;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateApiSpec;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteApiSpec;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateApiSpec;
using Qualetro.Modules.ApiDesign.Application.Queries.GetApiSpecById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetApiSpecs;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrganizationApis;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSpecVersions;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Mcp.Tools;

/// <summary>
/// MCP tools for API specification management.
/// </summary>
[McpServerToolType]
public class ApiSpecTools
{
    /// <summary>
    /// Serves two listings from one tool: the scope argument chooses between the active project's
    /// specs and the organization's published APIs. Both branches clamp the page size to 1..100 and
    /// return the total count, so a caller can keep paging until skip reaches TotalCount.
    /// </summary>
    [McpServerTool(Name = "list_specs")]
    [Description("List all API specifications in the active project. Set scope to 'org' to list the published APIs across every project in the organization instead — each entry carries the projectId and specId to pass to set_context. Requires project context for scope 'project'.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ListSpecs(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Number of specs to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of specs to return (default 50, max 100)")] int take = 50,
        [Description("What to list: 'project' (default) or 'org'")] string scope = "project",
        CancellationToken cancellationToken = default)
    {
        // The session holds the active organization and project chosen with set_context; every
        // branch below reads from it.
        var session = McpToolHelper.GetSession(server, sessionStore);

        // Comparison ignores case, so "ORG" or "Org" also select the organization listing.
        if (scope.Equals("org", StringComparison.OrdinalIgnoreCase))
        {
            // Only organization context is needed here; no project has to be selected to list
            // across projects.
            session.RequireOrgContext();
            // Take is clamped inline for the query, so take=0 becomes 1 and take=500 becomes 100
            // when the query runs.
            var orgResult = await mediator.Send(new GetOrganizationApisQuery(
                session.OrganizationId ?? currentUser.GetRequiredOrganizationId(),
                Skip: skip,
                Take: Math.Clamp(take, 1, 100)), cancellationToken);

            return JsonSerializer.Serialize(new { scope = "org", orgResult.Items, orgResult.TotalCount, skip, take }, McpToolHelper.JsonOptions);
        }

        // Any scope other than "org" or "project" is rejected; checking after the org branch means
        // "project" is the only value left to accept.
        if (!scope.Equals("project", StringComparison.OrdinalIgnoreCase))
        {
            throw new McpContextException($"Invalid scope '{scope}'. Use 'project' or 'org'.");
        }

        // The project check must come before ProjectPublicId!.Value below, which would throw on a
        // null project id without it.
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Clamping here, before the value is both sent and echoed, makes the response report the
        // page size actually used: take=250 is returned as 100.
        take = Math.Clamp(take, 1, 100);

        var result = await mediator.Send(new GetApiSpecsQuery(
            OrganizationId: orgId,
            ProjectPublicId: session.ProjectPublicId!.Value,
            UserId: userId,
            Skip: skip,
            Take: take), cancellationToken);

        // Only these summary fields are exposed per spec; fuller details such as base path, server
        // URL or row version come from get_spec.
        var specList = result.Items.Select(s => new
        {
            s.Id,
            s.Name,
            s.Version,
            s.OpenApiVersion,
            s.Description,
            s.CreatedAt,
            s.ModifiedAt
        });

        return JsonSerializer.Serialize(new { items = specList, result.TotalCount, skip, take }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Builds one combined view from three queries sent in sequence: the spec itself, its
    /// documentation settings, and the first page of its versions. The result includes the row
    /// version that update_spec needs for its concurrency check.
    /// </summary>
    [McpServerTool(Name = "get_spec")]
    [Description("Get detailed information about an API specification, including whether its documentation is internal, authenticated or public and under which slug. Includes the spec's versions (newest first, up to 10) — use their id as versionId for create_endpoint and other version-scoped tools. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> GetSpec(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // The GUID is parsed before any query, so a malformed id fails without touching the
        // mediator.
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        var spec = await mediator.Send(new GetApiSpecByIdQuery(
            ProjectPublicId: session.ProjectPublicId!.Value,
            SpecPublicId: specGuid,
            UserId: userId), cancellationToken);
        // Documentation access level and public slug live in separate settings, so they are
        // fetched by their own query and merged into the result.
        var docSettings = await mediator.Send(new GetDocSettingsQuery(
            OrganizationId: orgId,
            ProjectPublicId: session.ProjectPublicId!.Value,
            SpecPublicId: specGuid), cancellationToken);
        // Only the first 10 versions are requested; TotalCount in the result shows whether more
        // exist beyond that page.
        var versions = await mediator.Send(new GetSpecVersionsQuery(
            OrganizationId: orgId,
            ProjectPublicId: session.ProjectPublicId!.Value,
            SpecPublicId: specGuid,
            UserId: userId,
            Skip: 0,
            Take: 10), cancellationToken);

        // System.Text.Json writes the RowVersion byte array as a Base64 string, which is the form
        // update_spec decodes with Convert.FromBase64String.
        var result = new
        {
            spec.Id,
            spec.Name,
            spec.Version,
            spec.OpenApiVersion,
            spec.Description,
            spec.BasePath,
            spec.ServerUrl,
            spec.ContactEmail,
            spec.LicenseIdentifier,
            spec.Format,
            DocsAccessLevel = docSettings.AccessLevel,
            docSettings.PublicSlug,
            spec.CreatedAt,
            spec.ModifiedAt,
            spec.RowVersion,
            Versions = versions.Items.Select(v => new { v.Id, v.VersionNumber, v.Status, v.CreatedAt }),
            versions.TotalCount
        };

        return JsonSerializer.Serialize(result, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Performs a partial update by reading the current spec and merging the supplied fields into a
    /// full-replacement command. The row version supplied by the caller is passed along as the
    /// expected value for the concurrency check.
    /// </summary>
    [McpServerTool(Name = "update_spec")]
    [Description("Update an API specification's metadata: name, version string, description, base path or server URL. Omit a field to keep its current value; pass an empty string to clear description, basePath or serverUrl (name and version cannot be empty). Get the spec's rowVersion from get_spec. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> UpdateSpec(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification")] string specId,
        [Description("Base64-encoded row version of the spec (for concurrency control), from get_spec")] string rowVersion,
        [Description("New name, or omit to keep the current name")] string? name = null,
        [Description("New version string (e.g. '2.0.0'), or omit to keep the current one")] string? version = null,
        [Description("New description; empty string clears it, omit to keep the current one")] string? description = null,
        [Description("New base path (e.g. '/v2'); empty string clears it, omit to keep the current one")] string? basePath = null,
        [Description("New server URL (absolute HTTPS); empty string clears it, omit to keep the current one")] string? serverUrl = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        // Convert.FromBase64String throws FormatException on malformed text, and this happens
        // before the spec is read.
        var rowVersionBytes = Convert.FromBase64String(rowVersion);

        // The command replaces all metadata fields, so start from the current values and
        // override only what the caller supplied.
        var current = await mediator.Send(new GetApiSpecByIdQuery(
            ProjectPublicId: session.ProjectPublicId!.Value,
            SpecPublicId: specGuid,
            UserId: userId), cancellationToken);

        var result = await mediator.Send(new UpdateApiSpecCommand(
            ProjectPublicId: session.ProjectPublicId!.Value,
            SpecPublicId: specGuid,
            Name: name ?? current.Name,
            Version: version ?? current.Version,
            Description: Blankable(description, current.Description),
            BasePath: Blankable(basePath, current.BasePath),
            ServerUrl: Blankable(serverUrl, current.ServerUrl),
            ModifierUserId: userId,
            ExpectedRowVersion: rowVersionBytes), cancellationToken);

        // The new row version is returned, so a caller can chain another update without calling
        // get_spec again.
        return JsonSerializer.Serialize(new
        {
            message = "updated",
            specId = specGuid,
            rowVersion = Convert.ToBase64String(result.RowVersion)
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>Omitted (null) keeps the current value; an explicit empty string clears it.</summary>
    private static string? Blankable(string? incoming, string? current) => incoming switch
    {
        null => current,
        "" => null,
        _ => incoming
    };

    /// <summary>
    /// Sends a single delete command for the spec; no read is done first, so a missing spec is left
    /// for the command handler to report.
    /// </summary>
    [McpServerTool(Name = "delete_spec")]
    [Description("Delete an API specification and everything under it — versions, endpoints, schemas, folders and tags. Requires project context.")]
    [RequireMcpPermission("specs:delete")]
    public static async Task<string> DeleteSpec(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification to delete")] string specId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        await mediator.Send(new DeleteApiSpecCommand(
            ProjectPublicId: session.ProjectPublicId!.Value,
            SpecPublicId: specGuid,
            DeleterUserId: userId), cancellationToken);

        // The echoed specId is the parsed GUID, so it comes back in the serializer's standard GUID
        // form, not as the raw input text.
        return JsonSerializer.Serialize(new { message = "deleted", specId = specGuid }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Creates the spec and then queries its versions to return the initial version id, which
    /// version-scoped tools need as versionId. The base path is always null at creation.
    /// </summary>
    [McpServerTool(Name = "create_spec")]
    [Description("Create a new API specification in the active project. Returns the id of the automatically created initial draft version — use it as versionId when creating endpoints. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> CreateSpec(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Name of the API specification")] string name,
        [Description("Version string (e.g., '1.0.0')")] string version,
        [Description("OpenAPI version: 'v3_0' or 'v3_1' (default 'v3_1')")] string openApiVersion = "v3_1",
        [Description("Optional description of the API")] string? description = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Parsing the OpenAPI version before the create command means an invalid value such as "3"
        // throws without creating anything.
        var parsedVersion = ParseOpenApiVersion(openApiVersion);

        var spec = await mediator.Send(new CreateApiSpecCommand(
            OrganizationId: orgId,
            ProjectPublicId: session.ProjectPublicId!.Value,
            Name: name,
            Version: version,
            OpenApiVersion: parsedVersion,
            Description: description,
            BasePath: null,
            CreatorUserId: userId), cancellationToken);

        // Take 1 returns one version of the spec just created. If the query returns no items,
        // FirstOrDefault makes initialVersionId null in the response.
        var versions = await mediator.Send(new GetSpecVersionsQuery(
            OrganizationId: orgId,
            ProjectPublicId: session.ProjectPublicId!.Value,
            SpecPublicId: spec.Id,
            UserId: userId,
            Skip: 0,
            Take: 1), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            message = "created",
            specId = spec.Id,
            spec.Name,
            spec.Version,
            spec.OpenApiVersion,
            spec.Description,
            spec.CreatedAt,
            initialVersionId = versions.Items.FirstOrDefault()?.Id,
            note = "Use initialVersionId as versionId when creating endpoints."
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Forwards the raw document and all import switches to a single command. With validateOnly
    /// set, the same command is sent with ValidateOnly true, and the result shape stays the same.
    /// </summary>
    [McpServerTool(Name = "import_spec")]
    [Description("Import an OpenAPI specification from YAML or JSON content into the active project. Requires project context.")]
    [RequireMcpPermission("specs:write")]
    public static async Task<string> ImportSpec(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The OpenAPI specification content (YAML or JSON string)")] string content,
        [Description("Format hint: 'yaml', 'json', or omit for auto-detection")] string? format = null,
        [Description("If true, only validate without importing (default false)")] bool validateOnly = false,
        [Description("Convert OpenAPI 3.0 to 3.1 during import (default false)")] bool convertToOpenApi31 = false,
        [Description("Create folders from OpenAPI tags (default false)")] bool createFoldersFromTags = false,
        [Description("Shorten schema names to the last dot-segment when unique within the spec (default false)")] bool shortenSchemaNames = false,
        [Description("With shortenSchemaNames: permanently discard the cut namespace segments — original names are not stored; re-imports/diffs against the source file will report renames (default false)")] bool discardOriginalSchemaNames = false,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // A null format stays null to request auto-detection. The cast gives both branches of the
        // conditional the nullable enum type. ParseSpecFormat also accepts "postman" and
        // "insomnia", which are passed through here.
        var parsedFormat = format == null ? (SpecificationFormat?)null : ParseSpecFormat(format);

        var result = await mediator.Send(new ImportApiSpecCommand(
            OrganizationId: orgId,
            ProjectPublicId: session.ProjectPublicId!.Value,
            Content: content,
            Format: parsedFormat,
            ValidateOnly: validateOnly,
            CreatorUserId: userId,
            ConvertToOpenApi31: convertToOpenApi31,
            CreateFoldersFromTags: createFoldersFromTags,
            ShortenSchemaNames: shortenSchemaNames,
            DiscardOriginalSchemaNames: discardOriginalSchemaNames), cancellationToken);

        // Errors and warnings are reduced to message and path, and the per-kind component counts
        // are grouped under counts.
        return JsonSerializer.Serialize(new
        {
            result.Success,
            result.SpecificationId,
            result.Name,
            result.Version,
            errors = result.Errors.Select(e => new { e.Message, e.Path }),
            warnings = result.Warnings.Select(w => new { w.Message, w.Path }),
            counts = new
            {
                result.EndpointCount,
                result.SchemaCount,
                result.FolderCount,
                result.ResponseComponentCount,
                result.ParameterComponentCount,
                result.SecuritySchemeComponentCount,
                result.RequestBodyComponentCount,
                result.HeaderComponentCount,
                result.LinkedSchemaCount
            }
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Exports a stored spec in the requested format and returns the generated text with its
    /// content type and file name. The caller can save the text directly using that file name.
    /// </summary>
    [McpServerTool(Name = "export_spec")]
    [Description("Export an API specification as OpenAPI YAML, JSON, or Postman Collection. Requires project context.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ExportSpec(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification to export")] string specId,
        [Description("Export format: 'yaml' (default), 'json', or 'postman'")] string format = "yaml",
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();

        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        // Format is parsed case-insensitively, so "YML" maps to Yaml; "insomnia" is also accepted
        // even though the tool description lists only three formats.
        var parsedFormat = ParseSpecFormat(format);

        var result = await mediator.Send(new ExportApiSpecQuery(
            ProjectPublicId: session.ProjectPublicId!.Value,
            SpecPublicId: specGuid,
            OutputFormat: parsedFormat,
            UserId: userId), cancellationToken);

        return JsonSerializer.Serialize(new
        {
            content = result.Content,
            format = result.Format,
            contentType = result.ContentType,
            fileName = result.FileName
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Requires exactly one source: raw content, or a stored spec that is first exported to YAML.
    /// Mode then picks between the standard OpenAPI check and the import dry run. Project context
    /// is required only when a specId is given; validating raw content uses no session.
    /// </summary>
    [McpServerTool(Name = "validate_spec")]
    [Description("Validate an OpenAPI specification against the standard. Provide either content to validate directly, or specId to validate an existing spec. Set mode to 'import' for a dry run of import_spec instead: same errors and warnings, plus what would be created (endpoint, schema and folder counts), the detected format and whether a 3.0 → 3.1 conversion happened. Nothing is written either way.")]
    [RequireMcpPermission("specs:read")]
    public static async Task<string> ValidateSpec(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("The OpenAPI specification content to validate (YAML or JSON). Provide either content or specId, not both.")] string? content = null,
        [Description("Public ID (GUID) of an existing spec to validate. If provided, the spec is exported first and then validated.")] string? specId = null,
        [Description("Format hint: 'yaml', 'json', or omit for auto-detection")] string? format = null,
        [Description("What to check: 'openapi' (default) or 'import'")] string mode = "openapi",
        [Description("For mode 'import': convert a 3.0 document to 3.1 (default false)")] bool convertToOpenApi31 = false,
        [Description("For mode 'import': shorten generated schema names (default false)")] bool shortenSchemaNames = false,
        CancellationToken cancellationToken = default)
    {
        // Only null counts as missing, so an empty string passes both checks and is sent on as
        // content.
        if (content == null && specId == null)
            throw new Qualetro.Shared.Exceptions.ValidationException("Provide either 'content' or 'specId' to validate.");

        if (content != null && specId != null)
            throw new Qualetro.Shared.Exceptions.ValidationException("Provide either 'content' or 'specId', not both.");

        // When a specId is provided, export the spec first and use the generated content.
        if (specId != null)
        {
            // The session is resolved only in this branch, which is why raw-content validation
            // works without any context set.
            var session = McpToolHelper.GetSession(server, sessionStore);
            session.RequireProjectContext();
            var userId = currentUser.GetRequiredUserId();

            var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

            // Export is always requested as YAML, so the stored spec is checked in the same text
            // form an import would receive.
            var exported = await mediator.Send(new ExportApiSpecQuery(
                ProjectPublicId: session.ProjectPublicId!.Value,
                SpecPublicId: specGuid,
                OutputFormat: SpecificationFormat.Yaml,
                UserId: userId), cancellationToken);

            content = exported.Content;
            // When no format hint was given, the hint is set to yaml to match the exported text;
            // an explicit hint from the caller is kept.
            format ??= "yaml";
        }

        // Same nullable conversion as in import_spec; a null hint leaves format detection to the
        // query handler.
        var parsedFormat = format == null ? (Modules.ApiDesign.Domain.Enums.SpecificationFormat?)null : ParseSpecFormat(format);

        if (mode.Equals("import", StringComparison.OrdinalIgnoreCase))
        {
            // Content is either the caller's text or the export output at this point, which is
            // what the null-forgiving operator relies on.
            var importResult = await mediator.Send(new ValidateSpecImportQuery(
                content!,
                parsedFormat,
                convertToOpenApi31,
                shortenSchemaNames), cancellationToken);

            // The import dry-run result is serialized as a whole, not projected, so every field it
            // carries reaches the caller.
            return JsonSerializer.Serialize(importResult, McpToolHelper.JsonOptions);
        }

        // Checked after the import branch, so "openapi" is the only remaining value accepted; the
        // check ignores case.
        if (!mode.Equals("openapi", StringComparison.OrdinalIgnoreCase))
            throw new McpContextException($"Invalid mode '{mode}'. Use 'openapi' or 'import'.");

        var result = await mediator.Send(new ValidateApiSpecQuery(
            Content: content!,
            Format: parsedFormat), cancellationToken);

        // Errors and warnings are listed in full, so the total counts equal the lengths of the
        // lists returned.
        return JsonSerializer.Serialize(new
        {
            result.IsValid,
            result.DetectedVersion,
            errors = result.Errors.Select(e => new { e.Message, e.Path }),
            warnings = result.Warnings.Select(w => new { w.Message, w.Path }),
            totalErrorCount = result.Errors.Count,
            totalWarningCount = result.Warnings.Count
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Lowercases first, so "V3_1", "v31" and "3.1" all give V3_1; anything else, for example "3"
    /// or "3.2", throws McpContextException.
    /// </summary>
    private static OpenApiVersion ParseOpenApiVersion(string value) => value.ToLowerInvariant() switch
    {
        "v3_0" or "v30" or "3.0" => OpenApiVersion.V3_0,
        "v3_1" or "v31" or "3.1" => OpenApiVersion.V3_1,
        _ => throw new McpContextException($"Invalid openApiVersion '{value}'. Use 'v3_0' or 'v3_1'.")
    };

    /// <summary>
    /// Shared by import_spec, export_spec and validate_spec. "yaml" and "yml" both map to Yaml, and
    /// matching ignores case through the lowercasing.
    /// </summary>
    private static SpecificationFormat ParseSpecFormat(string value) => value.ToLowerInvariant() switch
    {
        "yaml" or "yml" => SpecificationFormat.Yaml,
        "json" => SpecificationFormat.Json,
        "postman" => SpecificationFormat.Postman,
        "insomnia" => SpecificationFormat.Insomnia,
        _ => throw new McpContextException($"Invalid format '{value}'. Use 'yaml', 'json', 'postman', or 'insomnia'.")
    };
}
