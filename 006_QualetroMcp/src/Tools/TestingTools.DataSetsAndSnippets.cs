/*
 * Exposes MCP server tools that let a client manage a project's test data sets and reusable script
 * snippets by turning tool arguments into MediatR commands and queries. Each tool first resolves
 * the MCP session and demands project context. It takes the organization from the session, or else
 * from the current user, and then branches on a case-insensitive action string. Update actions
 * read the current record and fill each omitted argument from it, so null means keep while any
 * passed value, even an empty one, overwrites. Column and row JSON goes through shared parse
 * helpers, and results return as compact JSON summaries built by the serialize helpers.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using MediatR;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Application.Commands.CreateScriptSnippet;
using Qualetro.Modules.Testing.Application.Commands.CreateTestDataSet;
using Qualetro.Modules.Testing.Application.Commands.DeleteScriptSnippet;
using Qualetro.Modules.Testing.Application.Commands.DeleteTestDataSet;
using Qualetro.Modules.Testing.Application.Commands.ImportTestData;
using Qualetro.Modules.Testing.Application.Commands.UpdateScriptSnippet;
using Qualetro.Modules.Testing.Application.Commands.UpdateTestDataSet;
using Qualetro.Modules.Testing.Application.Queries.GetScriptSnippets;
using Qualetro.Modules.Testing.Application.Queries.GetTestDataSetById;

namespace Qualetro.Mcp.Tools;

public partial class TestingTools
{
    private enum TestFolderType { Suite, Scenario }

    /// <summary>
    /// Routes one of four actions to a data set command or query. Create and import need a suite
    /// id, name, columns and rows, while update and delete need the data set id. Every handled
    /// branch returns a JSON string, and any other action throws McpContextException listing the
    /// valid ones.
    /// </summary>
    [McpServerTool(Name = "manage_test_data_set")]
    [Description("Create, update, delete or import a data-driven test data set. action: 'create' (needs testSuiteId, name, columnsJson and rowsJson), 'update' (needs dataSetId; omitted fields keep their value — passing rowsJson REPLACES all rows), 'delete' (needs dataSetId), 'import' (needs testSuiteId, name, columnsJson and rowsJson; with dataSetId and mode 'append' it adds rows to an existing set instead). Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> ManageTestDataSet(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update', 'delete' or 'import'")] string action,
        [Description("Public Id (Guid) of the test suite. Required for 'create' and 'import'.")] string? testSuiteId = null,
        [Description("Public Id (Guid) of the data set. Required for 'update' and 'delete'; optional target for 'import'.")] string? dataSetId = null,
        [Description("Data set name. Required for 'create' and 'import'.")] string? name = null,
        [Description("Optional description")] string? description = null,
        [Description("JSON array of column names, e.g. [\"email\",\"password\"]")] string? columnsJson = null,
        [Description("JSON array of rows, each row a JSON array of strings in column order, e.g. [[\"a@b.c\",\"pw1\"],[\"d@e.f\",\"pw2\"]]")] string? rowsJson = null,
        [Description("For 'import': 'replace' (default) overwrites the rows, 'append' adds to them")] string mode = "replace",
        CancellationToken cancellationToken = default)
    {
        // The session and its project context are checked before any argument is read, so a call
        // without project context fails before the mediator is touched.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        // The session's organization wins, and the current user's organization is only consulted
        // when the session has none. The user id is fetched up front because every branch's
        // command records who acted.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        // Lower-casing lets "Create" or "CREATE" match the "create" case, while the error message
        // keeps the caller's original spelling.
        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // Named arguments are evaluated in the order written, so a missing suite id is
                // reported before a missing name, columns or rows.
                var created = await mediator.Send(new CreateTestDataSetCommand(
                    OrganizationId: orgId,
                    TestSuitePublicId: McpToolHelper.RequiredGuid(testSuiteId, nameof(testSuiteId), "create"),
                    Name: McpToolHelper.RequiredText(name, nameof(name), "create"),
                    Description: description,
                    Columns: ParseColumns(columnsJson, "create"),
                    Rows: ParseRows(rowsJson, "create"),
                    CreatorUserId: userId), cancellationToken);
                return SerializeDataSet("created", created);
            }

            case "update":
            {
                var publicId = McpToolHelper.RequiredGuid(dataSetId, nameof(dataSetId), "update");
                // Load current values so omitted fields keep their value; rows are only
                // replaced when rowsJson is passed explicitly.
                var current = await mediator.Send(
                    new GetTestDataSetByIdQuery(orgId, publicId), cancellationToken);

                // Only null falls back to the stored value. A name of "" is sent as an empty name,
                // and rowsJson "[]" replaces every row with none, whereas leaving rowsJson out
                // sends the current rows back unchanged.
                var updated = await mediator.Send(new UpdateTestDataSetCommand(
                    OrganizationId: orgId,
                    TestDataSetPublicId: publicId,
                    Name: name ?? current.Name,
                    Description: description ?? current.Description,
                    Columns: columnsJson is null ? current.Columns : ParseColumns(columnsJson, "update"),
                    Rows: rowsJson is null ? current.Rows : ParseRows(rowsJson, "update"),
                    ModifierUserId: userId), cancellationToken);
                return SerializeDataSet("updated", updated);
            }

            case "delete":
            {
                // Delete sends only the ids and echoes the parsed id back. Nothing is read first,
                // so the response carries no details of the removed set.
                var publicId = McpToolHelper.RequiredGuid(dataSetId, nameof(dataSetId), "delete");
                await mediator.Send(new DeleteTestDataSetCommand(orgId, publicId, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "deleted", dataSetId = publicId }, McpToolHelper.JsonOptions);
            }

            case "import":
            {
                // The target id is parsed only when one is given, unlike the required suite id.
                // Name, columns and rows are still demanded even when appending to an existing
                // set, and the mode is checked after all of them, so a bad mode is reported last.
                var importedInto = await mediator.Send(new ImportTestDataCommand(
                    OrganizationId: orgId,
                    TestSuitePublicId: McpToolHelper.RequiredGuid(testSuiteId, nameof(testSuiteId), "import"),
                    TargetDataSetPublicId: dataSetId is null ? null : McpToolHelper.ParseGuid(dataSetId, nameof(dataSetId)),
                    Name: McpToolHelper.RequiredText(name, nameof(name), "import"),
                    Description: description,
                    Columns: ParseColumns(columnsJson, "import"),
                    Rows: ParseRows(rowsJson, "import"),
                    Mode: ParseImportMode(mode),
                    CreatorUserId: userId), cancellationToken);
                return SerializeDataSet("imported", importedInto);
            }

            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'create', 'update', 'delete' or 'import'.");
        }
    }

    /// <summary>
    /// Pages through the active project's snippets. The response echoes skip and the clamped take
    /// beside TotalCount, so a client can work out the next page.
    /// </summary>
    [McpServerTool(Name = "list_script_snippets")]
    [Description("List the project's reusable pre-request and post-response script snippets, with their code and how often each is used. Requires project context.")]
    [RequireMcpPermission("tests:read")]
    public static async Task<string> ListScriptSnippets(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Filter by name or description containing this text")] string? searchTerm = null,
        [Description("Number of snippets to skip (for pagination, default 0)")] int skip = 0,
        [Description("Number of snippets to return (default 50, max 100)")] int take = 50,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // Clamping keeps take within 1 to 100: 0 becomes 1 and 500 becomes 100. Skip is passed on
        // unchanged, including negative values.
        take = Math.Clamp(take, 1, 100);

        // RequireProjectContext has already run, so ProjectPublicId is expected to be set. The
        // null-forgiving operator only quiets the compiler, and .Value would throw
        // InvalidOperationException on a null.
        var result = await mediator.Send(new GetScriptSnippetsQuery(
            OrganizationId: orgId,
            ProjectPublicId: session.ProjectPublicId!.Value,
            Skip: skip,
            Take: take,
            SearchTerm: searchTerm), cancellationToken);

        // Each snippet's Id is exposed as snippetId, while the other fields keep their property
        // names under the shared JsonOptions.
        return JsonSerializer.Serialize(new
        {
            snippets = result.Items.Select(s => new
            {
                snippetId = s.Id,
                s.Name,
                s.Description,
                s.Code,
                s.Tags,
                s.UsageCount
            }),
            result.TotalCount,
            skip,
            take
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Creates, updates or deletes a snippet in the session's project. Create takes the project
    /// from the session, whereas update and delete address the snippet by its public id. Update
    /// first loads the snippet from the project's list so that omitted fields can be filled in.
    /// </summary>
    [McpServerTool(Name = "manage_script_snippet")]
    [Description("Create, update or delete a reusable script snippet in the active project. action: 'create' (needs name and code), 'update' (needs snippetId; omitted fields keep their value), 'delete' (needs snippetId). Requires project context.")]
    [RequireMcpPermission("tests:write")]
    public static async Task<string> ManageScriptSnippet(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("What to do: 'create', 'update' or 'delete'")] string action,
        [Description("Public Id (Guid) of the snippet. Required for 'update' and 'delete'.")] string? snippetId = null,
        [Description("Snippet name. Required for 'create'.")] string? name = null,
        [Description("Optional description")] string? description = null,
        [Description("The JavaScript code of the snippet. Required for 'create'.")] string? code = null,
        [Description("Comma-separated tags for grouping snippets")] string? tags = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var userId = currentUser.GetRequiredUserId();

        // Tags are split before the action switch so create and update share them. For "smoke,
        // auth,,", the result is ["smoke","auth"], and "" yields an empty array rather than null.
        string[]? parsedTags = tags?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        switch (action.ToLowerInvariant())
        {
            case "create":
            {
                // Name is checked before code, so when both are missing the name is reported.
                var created = await mediator.Send(new CreateScriptSnippetCommand(
                    OrganizationId: orgId,
                    ProjectPublicId: session.ProjectPublicId!.Value,
                    Name: McpToolHelper.RequiredText(name, nameof(name), "create"),
                    Description: description,
                    Code: McpToolHelper.RequiredText(code, nameof(code), "create"),
                    Tags: parsedTags,
                    CreatorUserId: userId), cancellationToken);
                return SerializeSnippet("created", created);
            }

            case "update":
            {
                var publicId = McpToolHelper.RequiredGuid(snippetId, nameof(snippetId), "update");
                // The current snippet is needed to fill omitted fields. If it is not found in the
                // project, the update stops with an error before any command is sent.
                var current = await FindSnippetAsync(mediator, orgId, session.ProjectPublicId!.Value, publicId, cancellationToken);

                // Null arguments keep the stored values. An empty tags string gives an empty
                // array, not null, so it clears the tags instead of keeping them.
                var updated = await mediator.Send(new UpdateScriptSnippetCommand(
                    OrganizationId: orgId,
                    SnippetPublicId: publicId,
                    Name: name ?? current.Name,
                    Description: description ?? current.Description,
                    Code: code ?? current.Code,
                    Tags: parsedTags ?? current.Tags,
                    UserId: userId), cancellationToken);
                return SerializeSnippet("updated", updated);
            }

            case "delete":
            {
                var publicId = McpToolHelper.RequiredGuid(snippetId, nameof(snippetId), "delete");
                // As with data sets, delete sends only the ids and echoes back the parsed id.
                await mediator.Send(new DeleteScriptSnippetCommand(orgId, publicId, userId), cancellationToken);
                return JsonSerializer.Serialize(new { status = "deleted", snippetId = publicId }, McpToolHelper.JsonOptions);
            }

            default:
                throw new McpContextException(
                    $"Invalid action '{action}'. Use 'create', 'update' or 'delete'.");
        }
    }

    /// <summary>
    /// Asks for skip 0 and take 200 with no search term, then scans that page for the matching Id.
    /// When nothing matches, it throws McpContextException and points the caller to
    /// list_script_snippets for valid ids.
    /// </summary>
    private static async Task<ScriptSnippetDto> FindSnippetAsync(
        IMediator mediator, long orgId, Guid projectId, Guid snippetId, CancellationToken ct)
    {
        var result = await mediator.Send(new GetScriptSnippetsQuery(orgId, projectId, 0, 200, null), ct);
        return result.Items.FirstOrDefault(s => s.Id == snippetId)
            ?? throw new McpContextException(
                $"Script snippet {snippetId} not found in this project. " +
                "Get valid ids from list_script_snippets.");
    }

    /// <summary>
    /// Projects a schedule DTO into an anonymous object, renaming Id to scheduleId and keeping the
    /// other fields under their own names.
    /// </summary>
    private static object ScheduleView(TestScheduleDto schedule) => new
    {
        scheduleId = schedule.Id,
        schedule.TestSuiteId,
        schedule.TestSuiteName,
        schedule.Name,
        schedule.Description,
        schedule.CronExpression,
        schedule.Timezone,
        schedule.EnvironmentId,
        schedule.IsEnabled,
        schedule.LastRunAt,
        schedule.NextRunAt
    };

    /// <summary>
    /// Summarizes a data set without its row contents: rows is the count, so a set with two rows
    /// serializes "rows": 2, while the column names are returned in full.
    /// </summary>
    private static string SerializeDataSet(string status, TestDataSetDetailDto dataSet) =>
        JsonSerializer.Serialize(new
        {
            status,
            dataSetId = dataSet.Id,
            dataSet.Name,
            columns = dataSet.Columns,
            rows = dataSet.Rows.Length
        }, McpToolHelper.JsonOptions);

    /// <summary>
    /// The summary holds the status, id, name and tags only, and the snippet code is not echoed
    /// back.
    /// </summary>
    private static string SerializeSnippet(string status, ScriptSnippetDto snippet) =>
        JsonSerializer.Serialize(new
        {
            status,
            snippetId = snippet.Id,
            snippet.Name,
            tags = snippet.Tags
        }, McpToolHelper.JsonOptions);

    /// <summary>
    /// Turns columnsJson into a string array. The text must first pass RequiredText, with the
    /// action name passed along.
    /// </summary>
    private static string[] ParseColumns(string? json, string action)
    {
        var raw = McpToolHelper.RequiredText(json, "columnsJson", action);
        try
        {
            // Deserialize returns null for the JSON literal null, which gets its own message. That
            // McpContextException is not a JsonException, so it passes through the catch below
            // unchanged.
            return JsonSerializer.Deserialize<string[]>(raw, McpToolHelper.JsonOptions)
                ?? throw new McpContextException("columnsJson must be a JSON array of column names.");
        }
        catch (JsonException ex)
        {
            // Malformed JSON, or a shape such as an object instead of an array, raises
            // JsonException. It is rethrown as McpContextException with the parser's message
            // appended.
            throw new McpContextException($"Invalid columnsJson: expected a JSON array of column names. {ex.Message}");
        }
    }

    /// <summary>
    /// Turns rowsJson into an array of string arrays, following the same required-text, null and
    /// JsonException handling as ParseColumns.
    /// </summary>
    private static string[][] ParseRows(string? json, string action)
    {
        var raw = McpToolHelper.RequiredText(json, "rowsJson", action);
        try
        {
            return JsonSerializer.Deserialize<string[][]>(raw, McpToolHelper.JsonOptions)
                ?? throw new McpContextException("rowsJson must be a JSON array of row arrays.");
        }
        catch (JsonException ex)
        {
            throw new McpContextException($"Invalid rowsJson: expected a JSON array of row arrays. {ex.Message}");
        }
    }

    /// <summary>
    /// Matching ignores case, so "Append" maps to ImportMode.Append. Any other text, including an
    /// empty string, throws McpContextException.
    /// </summary>
    private static ImportMode ParseImportMode(string mode) => mode.ToLowerInvariant() switch
    {
        "replace" => ImportMode.Replace,
        "append" => ImportMode.Append,
        _ => throw new McpContextException($"Invalid mode '{mode}'. Use 'replace' or 'append'.")
    };
}
