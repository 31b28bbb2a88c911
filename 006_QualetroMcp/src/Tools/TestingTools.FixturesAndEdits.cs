/*
 * Exposes fixture, seed, snapshot, test suite, test case, assertion and scenario operations as MCP
 * server tools, each of which turns string arguments from a tool call into one MediatR request and
 * returns a JSON string. Every tool takes the same path: resolve the caller's session from the
 * server and session store, demand a project context, take the organization from the session or
 * else from the current user, convert ID, format, tag and row-version strings into typed values,
 * send the request, then serialize a chosen set of result fields with McpToolHelper.JsonOptions.
 * Access is declared per tool: get_fixture needs tests:read, record_snapshot needs tests:execute,
 * and every other tool here needs tests:write. Only the fixture, seed and snapshot requests carry
 * the session's project ID; the suite, case, assertion and scenario requests carry the
 * organization and item IDs alone.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using ModelContextProtocol.Server;
using Qualetro.Mcp;
using Qualetro.Mcp.Tools;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Mcp.Tools;

public partial class TestingTools
{
    #region FIXTURES

    /// <summary>
    /// Read-only tool, so unlike the other tools here it never asks for the user ID and only needs
    /// the organization, the project and the fixture GUID. The response returns both ContentRaw and
    /// ContentJson, so a caller gets the source text as written alongside its JSON form in one
    /// call.
    /// </summary>
    [McpServerTool(Name = "get_fixture")]
    [RequireMcpPermission("tests:read")]
    [Description("E84: Get a fixture by its public ID including its raw source and normalized JSON content. Requires project context.")]
    public static async Task<string> GetFixture(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the fixture to retrieve.")] string fixtureId,
        CancellationToken cancellationToken = default)
    {
        // The session is resolved first because the project ID and, when present, the organization
        // ID are both read from it.
        var session = McpToolHelper.GetSession(server, sessionStore);
        // This check has to run before any later ProjectPublicId!.Value; the ! only silences the
        // compiler, and reading .Value on an empty nullable would throw InvalidOperationException.
        session.RequireProjectContext();
        // A session-level organization takes precedence; the current user's organization is
        // consulted only when the session's value is null.
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var guid = McpToolHelper.ParseGuid(fixtureId, nameof(fixtureId));

        // The fully qualified query type is sent straight through the mediator; its result is not
        // null-checked here, so the fields read below depend on what the handler returns.
        var result = await mediator.Send(new Qualetro.Modules.Testing.Application.Queries.GetFixtureById.GetFixtureByIdQuery(
            organizationId,
            session.ProjectPublicId!.Value,
            guid), cancellationToken);

        // The response is an anonymous object, so the JSON property names follow these member
        // names as shaped by McpToolHelper.JsonOptions, and only the listed fields are exposed.
        return JsonSerializer.Serialize(new
        {
            result.Id,
            result.Name,
            result.Description,
            result.Format,
            result.Tags,
            result.EntryCount,
            result.VersionNumber,
            result.ContentRaw,
            result.ContentJson,
            result.LinkedSchemaPublicId,
            result.LinkedSchemaName,
            result.CreatedAt,
            result.ModifiedAt
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Creates a fixture in the session's project; the new fixture is owned by that project and
    /// recorded against the calling user.
    /// </summary>
    [McpServerTool(Name = "create_fixture")]
    [RequireMcpPermission("tests:write")]
    [Description("E84: Create a project-owned fixture (structured test data) from raw YAML or JSON content. Requires project context.")]
    public static async Task<string> CreateFixture(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Name of the fixture")] string name,
        [Description("Raw fixture content (YAML or JSON source)")] string contentRaw,
        [Description("Fixture format: 'yaml' or 'json' (default 'yaml')")] string format = "yaml",
        [Description("Optional description of the fixture")] string? description = null,
        [Description("Comma-separated tags")] string? tags = null,
        [Description("Optional public ID (GUID) of a schema to link/validate the fixture against")] string? linkedSchemaId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        // The user ID is fetched here and passed last in the command as the acting user.
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // The format string defaults to "yaml" when the caller omits it, and is converted by
        // ParseFixtureFormat before anything is sent.
        var fixtureFormat = ParseFixtureFormat(format);
        // A null schema ID means no link and skips parsing entirely; any non-null value, including
        // an empty string, goes through ParseGuid.
        Guid? linkedSchemaGuid = linkedSchemaId != null ? McpToolHelper.ParseGuid(linkedSchemaId, nameof(linkedSchemaId)) : null;

        // Tags stay a single comma-separated string in the fixture commands, unlike the suite and
        // scenario tools, which split them into an array before sending.
        var result = await mediator.Send(new Qualetro.Modules.Testing.Application.Commands.CreateFixture.CreateFixtureCommand(
            organizationId,
            session.ProjectPublicId!.Value,
            name,
            description,
            fixtureFormat,
            contentRaw,
            linkedSchemaGuid,
            tags,
            userId), cancellationToken);

        // Create and both fixture updates share SerializeFixture, so they return the same response
        // shape and differ only in the status word.
        return SerializeFixture("created", result);
    }

    /// <summary>
    /// Replaces only content and format; name, description, tags and schema link are left to
    /// update_fixture_metadata.
    /// </summary>
    [McpServerTool(Name = "update_fixture_content")]
    [RequireMcpPermission("tests:write")]
    [Description("E84: Replace a fixture's raw content and format (creates a new fixture version). Pass rowVersion for optimistic concurrency control. Requires project context.")]
    public static async Task<string> UpdateFixtureContent(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the fixture to update")] string fixtureId,
        [Description("New raw fixture content (YAML or JSON source)")] string contentRaw,
        [Description("Fixture format: 'yaml' or 'json' (default 'yaml')")] string format = "yaml",
        [Description("Base64-encoded row version of the fixture (optional, for concurrency control)")] string? rowVersion = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // The fixture ID is parsed before the format, so for a call where both are bad, the ID
        // error is the one reported.
        var guid = McpToolHelper.ParseGuid(fixtureId, nameof(fixtureId));
        var fixtureFormat = ParseFixtureFormat(format);

        // Row version is optional: null sends no concurrency token, while a non-null string that
        // is not valid Base64 makes Convert.FromBase64String throw FormatException before the
        // command is sent.
        byte[]? rowVersionBytes = rowVersion != null ? Convert.FromBase64String(rowVersion) : null;

        // The decoded row-version bytes go in last, after the user ID, matching the constructor's
        // argument order.
        var result = await mediator.Send(new Qualetro.Modules.Testing.Application.Commands.UpdateFixtureContent.UpdateFixtureContentCommand(
            organizationId,
            session.ProjectPublicId!.Value,
            guid,
            fixtureFormat,
            contentRaw,
            userId,
            rowVersionBytes), cancellationToken);

        return SerializeFixture("updated", result);
    }

    /// <summary>
    /// Updates descriptive fields only; content and format stay as they are.
    /// </summary>
    [McpServerTool(Name = "update_fixture_metadata")]
    [RequireMcpPermission("tests:write")]
    [Description("E84: Update a fixture's name, description, tags, and linked schema (content unchanged). Pass rowVersion for optimistic concurrency control. Requires project context.")]
    public static async Task<string> UpdateFixtureMetadata(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the fixture to update")] string fixtureId,
        [Description("New fixture name")] string name,
        [Description("Optional description of the fixture")] string? description = null,
        [Description("Comma-separated tags")] string? tags = null,
        [Description("Optional public ID (GUID) of a schema to link/validate the fixture against, or omit to clear")] string? linkedSchemaId = null,
        [Description("Base64-encoded row version of the fixture (optional, for concurrency control)")] string? rowVersion = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var guid = McpToolHelper.ParseGuid(fixtureId, nameof(fixtureId));
        // Omitting linkedSchemaId sends null, so the command receives no schema link rather than
        // keeping the old one unchanged at this layer.
        Guid? linkedSchemaGuid = linkedSchemaId != null ? McpToolHelper.ParseGuid(linkedSchemaId, nameof(linkedSchemaId)) : null;

        // Same Base64 decoding as the content update: null means no concurrency check is
        // requested.
        byte[]? rowVersionBytes = rowVersion != null ? Convert.FromBase64String(rowVersion) : null;

        // Name is always sent as given, while description and tags are sent even when null, so the
        // values passed here stand in for the stored ones.
        var result = await mediator.Send(new Qualetro.Modules.Testing.Application.Commands.UpdateFixtureMetadata.UpdateFixtureMetadataCommand(
            organizationId,
            session.ProjectPublicId!.Value,
            guid,
            name,
            description,
            tags,
            linkedSchemaGuid,
            userId,
            rowVersionBytes), cancellationToken);

        return SerializeFixture("updated", result);
    }

    /// <summary>
    /// Deletes the fixture within the session's project and reports the parsed ID back.
    /// </summary>
    [McpServerTool(Name = "delete_fixture")]
    [RequireMcpPermission("tests:write")]
    [Description("E84: Delete a project-owned fixture. Requires project context.")]
    public static async Task<string> DeleteFixture(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the fixture to delete")] string fixtureId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var fixtureGuid = McpToolHelper.ParseGuid(fixtureId, nameof(fixtureId));

        // The command's result, if any, is awaited and discarded; success is inferred from the
        // send completing without an exception.
        await mediator.Send(new Qualetro.Modules.Testing.Application.Commands.DeleteFixture.DeleteFixtureCommand(
            organizationId,
            session.ProjectPublicId!.Value,
            fixtureGuid,
            userId), cancellationToken);

        // The echoed fixtureId is the parsed GUID, so its text form is normalized rather than
        // copied from the caller's string.
        return JsonSerializer.Serialize(new { status = "deleted", fixtureId = fixtureGuid }, McpToolHelper.JsonOptions);
    }
    #endregion

    #region SEEDS

    /// <summary>
    /// Creates a seed from two JSON step arrays, pre-run and post-run, plus error and timeout
    /// settings, and returns a summary rather than the stored steps.
    /// </summary>
    [McpServerTool(Name = "create_seed")]
    [RequireMcpPermission("tests:write")]
    [Description("E84: Create a seed — an ordered sequence of HTTP requests that set up (pre-run) and tear down (post-run) test data. Steps are provided as JSON arrays; each step object supports 'type' ('httpRequest', 'delayMs', 'fixtureLoop', 'testCaseRef'), 'method', 'url', 'headersJson', 'bodyJson', 'expectedStatusCodes', 'captureToVariables', 'delayMs', 'testCaseId', 'loopFixturePath', 'loopVariableName', 'deleteViaTemplate'. Requires project context.")]
    public static async Task<string> CreateSeed(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Name of the seed")] string name,
        [Description("JSON array of pre-run steps (run before the test to set up data). Empty array or omit for none.")] string? preRunSteps = null,
        [Description("JSON array of post-run steps (run after the test to tear down data). Empty array or omit for none.")] string? postRunSteps = null,
        [Description("Optional description of the seed")] string? description = null,
        [Description("Stop the sequence on the first failing step (default true)")] bool stopOnError = true,
        [Description("Overall timeout in seconds (default 60)")] int timeoutSeconds = 60,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Both step arrays go through ParseSeedSteps with their parameter names, so a parse
        // problem can point at the array it came from; a null argument is handed over unchanged.
        var pre = ParseSeedSteps(preRunSteps, "preRunSteps");
        var post = ParseSeedSteps(postRunSteps, "postRunSteps");

        // Step parsing for both arrays finishes before this send, so a bad post-run array stops
        // the call even when the pre-run array was fine.
        var result = await mediator.Send(new Qualetro.Modules.Testing.Application.Commands.CreateSeed.CreateSeedCommand(
            organizationId,
            session.ProjectPublicId!.Value,
            name,
            description,
            pre,
            post,
            stopOnError,
            Math.Max(1, timeoutSeconds),
            userId), cancellationToken);

        // Step counts are reported instead of the step objects, which keeps the response small;
        // PreRunSteps and PostRunSteps are read from the result, so they reflect what the handler
        // stored.
        return JsonSerializer.Serialize(new
        {
            status = "created",
            result.Id,
            result.Name,
            result.Description,
            result.StopOnError,
            result.TimeoutSeconds,
            preRunStepCount = result.PreRunSteps.Count,
            postRunStepCount = result.PostRunSteps.Count,
            result.CreatedAt
        }, McpToolHelper.JsonOptions);
    }
    #endregion

    #region SNAPSHOTS

    /// <summary>
    /// Runs a base seed against an environment to record a snapshot, which is why this tool
    /// requires tests:execute rather than tests:write.
    /// </summary>
    [McpServerTool(Name = "record_snapshot")]
    [RequireMcpPermission("tests:execute")]
    [Description("E84: Record a data snapshot by running a base seed against an environment and capturing the resources it creates, so state can later be restored. Requires project context.")]
    public static async Task<string> RecordSnapshot(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Name of the snapshot")] string name,
        [Description("Public ID (GUID) of the environment to run the seed against")] string environmentId,
        [Description("Public ID (GUID) of the base seed to run for capturing resources")] string baseSeedId,
        [Description("Optional description of the snapshot")] string? description = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // Environment and seed IDs are parsed in that order; both must be valid before the command
        // is built.
        var envGuid = McpToolHelper.ParseGuid(environmentId, nameof(environmentId));
        var seedGuid = McpToolHelper.ParseGuid(baseSeedId, nameof(baseSeedId));

        // The command carries the organization, project, environment, seed and acting user, so the
        // recording runs under the session's project scope.
        var result = await mediator.Send(new Qualetro.Modules.Testing.Application.Commands.RecordSnapshot.RecordSnapshotCommand(
            organizationId,
            session.ProjectPublicId!.Value,
            name,
            description,
            envGuid,
            seedGuid,
            userId), cancellationToken);

        // Captured resources are summarized as resourceCount, but Warnings is returned as is, so
        // any warnings from the recording reach the caller in full.
        return JsonSerializer.Serialize(new
        {
            status = "recorded",
            result.Id,
            result.Name,
            resourceCount = result.Resources.Count,
            warnings = result.Warnings,
            result.CreatedAt
        }, McpToolHelper.JsonOptions);
    }
    #endregion

    #region TEST SUITES

    /// <summary>
    /// Updates a suite's name, description and tags; the command does not include the session's
    /// project ID, only the organization and suite GUID.
    /// </summary>
    [McpServerTool(Name = "update_test_suite")]
    [RequireMcpPermission("tests:write")]
    [Description("Update a test suite's name, description, and tags. Pass rowVersion for optimistic concurrency control. Requires project context.")]
    public static async Task<string> UpdateTestSuite(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test suite to update")] string testSuiteId,
        [Description("New name for the test suite")] string name,
        [Description("Optional description of the test suite")] string? description = null,
        [Description("Comma-separated tags (e.g., 'smoke,regression,auth')")] string? tags = null,
        [Description("Base64-encoded row version of the suite (optional, for concurrency control)")] string? rowVersion = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var guid = McpToolHelper.ParseGuid(testSuiteId, nameof(testSuiteId));
        // Tags are split on commas, with blanks dropped and spaces trimmed; for example " smoke,
        // ,auth " becomes ["smoke", "auth"], and null tags stay null rather than becoming an empty
        // array.
        var tagsArray = tags?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A null row version sends no concurrency token; invalid Base64 throws FormatException
        // here.
        byte[]? rowVersionBytes = rowVersion != null ? Convert.FromBase64String(rowVersion) : null;

        // The last seven arguments are fixed at null, null, false, null, false, null, false, so
        // this tool never supplies values for those positions of the command.
        var result = await mediator.Send(new Qualetro.Modules.Testing.Application.Commands.UpdateTestSuite.UpdateTestSuiteCommand(
            organizationId,
            guid,
            name,
            description,
            tagsArray,
            userId,
            rowVersionBytes,
            null,
            null,
            false,
            null,
            false,
            null,
            false), cancellationToken);

        // Only identity, descriptive fields and ModifiedAt are returned, drawn from the command's
        // result rather than the arguments.
        return JsonSerializer.Serialize(new
        {
            status = "updated",
            result.Id,
            result.Name,
            result.Description,
            result.Tags,
            result.ModifiedAt
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Deletes a suite by GUID; the tool's description states its test cases go with it, which is
    /// left to the command handler.
    /// </summary>
    [McpServerTool(Name = "delete_test_suite")]
    [RequireMcpPermission("tests:write")]
    [Description("Delete a test suite and its test cases. Requires project context.")]
    public static async Task<string> DeleteTestSuite(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test suite to delete")] string testSuiteId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var guid = McpToolHelper.ParseGuid(testSuiteId, nameof(testSuiteId));

        // As with the other suite, case and scenario commands, no project ID is sent; scope is the
        // organization and the GUID.
        await mediator.Send(new Qualetro.Modules.Testing.Application.Commands.DeleteTestSuite.DeleteTestSuiteCommand(
            organizationId,
            guid,
            userId), cancellationToken);

        // The response echoes the parsed suite GUID, since the delete command's result is not
        // used.
        return JsonSerializer.Serialize(new
        {
            status = "deleted",
            testSuiteId = guid
        }, McpToolHelper.JsonOptions);
    }
    #endregion

    #region TEST CASES

    /// <summary>
    /// Deletes a single test case by GUID within the caller's organization.
    /// </summary>
    [McpServerTool(Name = "delete_test_case")]
    [RequireMcpPermission("tests:write")]
    [Description("Delete a test case from its suite. Requires project context.")]
    public static async Task<string> DeleteTestCase(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test case to delete")] string testCaseId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var guid = McpToolHelper.ParseGuid(testCaseId, nameof(testCaseId));

        // The acting user is passed so the handler can attribute the deletion.
        await mediator.Send(new Qualetro.Modules.Testing.Application.Commands.DeleteTestCase.DeleteTestCaseCommand(
            organizationId,
            guid,
            userId), cancellationToken);

        // Echoes the parsed test case GUID under testCaseId.
        return JsonSerializer.Serialize(new
        {
            status = "deleted",
            testCaseId = guid
        }, McpToolHelper.JsonOptions);
    }
    #endregion

    #region ASSERTIONS

    /// <summary>
    /// Updates one assertion, identified by both its test case and its own GUID, with every field
    /// sent in full.
    /// </summary>
    [McpServerTool(Name = "update_assertion")]
    [RequireMcpPermission("tests:write")]
    [Description("Update an existing assertion on a test case (type, operator, target, expected value, enabled). Requires project context.")]
    public static async Task<string> UpdateAssertion(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test case")] string testCaseId,
        [Description("Public ID (GUID) of the assertion to update")] string assertionId,
        [Description("Assertion type: 'status', 'body', 'header', 'latency', 'jsonPath', 'schemaValidation'")] string type,
        [Description("Comparison operator: 'equals', 'notEquals', 'contains', 'notContains', 'regex', 'exists', 'lessThan', 'greaterThan', 'lessThanOrEqual', 'greaterThanOrEqual'")] string @operator,
        [Description("Target field (e.g., header name, JSON path expression). Not needed for 'status'/'body'.")] string? target = null,
        [Description("Expected value to compare against")] string? expectedValue = null,
        [Description("Whether the assertion is enabled (default true)")] bool isEnabled = true,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var caseGuid = McpToolHelper.ParseGuid(testCaseId, nameof(testCaseId));
        var assertionGuid = McpToolHelper.ParseGuid(assertionId, nameof(assertionId));
        // Type and operator strings are converted by ParseAssertionType and ParseAssertionOperator
        // before sending, so an unrecognized value is dealt with before the command is built.
        var assertionType = ParseAssertionType(type);
        var operatorEnum = ParseAssertionOperator(@operator);

        // Target and expected value are passed as given, nulls included, and isEnabled defaults to
        // true, so omitting it re-enables a disabled assertion.
        await mediator.Send(new Qualetro.Modules.Testing.Application.Commands.UpdateAssertion.UpdateAssertionCommand(
            organizationId,
            caseGuid,
            assertionGuid,
            assertionType,
            operatorEnum,
            target,
            expectedValue,
            isEnabled,
            userId), cancellationToken);

        // Only the assertion GUID is echoed; the command's result is not read.
        return JsonSerializer.Serialize(new
        {
            status = "updated",
            assertionId = assertionGuid
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Deletes an assertion, identified by its test case GUID and its own GUID.
    /// </summary>
    [McpServerTool(Name = "delete_assertion")]
    [RequireMcpPermission("tests:write")]
    [Description("Delete an assertion from a test case. Requires project context.")]
    public static async Task<string> DeleteAssertion(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the test case")] string testCaseId,
        [Description("Public ID (GUID) of the assertion to delete")] string assertionId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var caseGuid = McpToolHelper.ParseGuid(testCaseId, nameof(testCaseId));
        var assertionGuid = McpToolHelper.ParseGuid(assertionId, nameof(assertionId));

        // Both GUIDs go into the command, so the handler receives which test case the assertion is
        // expected to belong to.
        await mediator.Send(new Qualetro.Modules.Testing.Application.Commands.DeleteAssertion.DeleteAssertionCommand(
            organizationId,
            caseGuid,
            assertionGuid,
            userId), cancellationToken);

        // Echoes the parsed assertion GUID with a deleted status.
        return JsonSerializer.Serialize(new
        {
            status = "deleted",
            assertionId = assertionGuid
        }, McpToolHelper.JsonOptions);
    }
    #endregion

    #region TEST SCENARIOS

    /// <summary>
    /// Updates a scenario's name, description and tags only; steps are edited through separate step
    /// tools.
    /// </summary>
    [McpServerTool(Name = "update_scenario")]
    [RequireMcpPermission("tests:write")]
    [Description("Update a scenario's name, description, and tags. Pass rowVersion for optimistic concurrency control. To edit steps, use add_scenario_step / update_scenario_step / delete_scenario_step / reorder_scenario_steps. Requires project context.")]
    public static async Task<string> UpdateScenario(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the scenario to update")] string scenarioId,
        [Description("New name for the scenario")] string name,
        [Description("Optional description of the scenario")] string? description = null,
        [Description("Comma-separated tags (e.g., 'smoke,integration,e2e')")] string? tags = null,
        [Description("Base64-encoded row version of the scenario (optional, for concurrency control)")] string? rowVersion = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var guid = McpToolHelper.ParseGuid(scenarioId, nameof(scenarioId));
        // Same tag splitting as the suite update: blank entries are dropped, spaces are trimmed
        // and null stays null.
        var tagsArray = tags?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        byte[]? rowVersionBytes = rowVersion != null ? Convert.FromBase64String(rowVersion) : null;

        // Unlike the suite update, this command ends at the row version, with no fixed trailing
        // arguments.
        var result = await mediator.Send(new Qualetro.Modules.Testing.Application.Commands.UpdateTestScenario.UpdateTestScenarioCommand(
            organizationId,
            guid,
            name,
            description,
            tagsArray,
            userId,
            rowVersionBytes), cancellationToken);

        // Returns the same field set as update_test_suite, taken from the scenario command's
        // result.
        return JsonSerializer.Serialize(new
        {
            status = "updated",
            result.Id,
            result.Name,
            result.Description,
            result.Tags,
            result.ModifiedAt
        }, McpToolHelper.JsonOptions);
    }

    /// <summary>
    /// Deletes a scenario by GUID; the tool's description states that its steps go with it, which
    /// is handled past the mediator.
    /// </summary>
    [McpServerTool(Name = "delete_scenario")]
    [RequireMcpPermission("tests:write")]
    [Description("Delete a test scenario and its steps. Requires project context.")]
    public static async Task<string> DeleteScenario(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the scenario to delete")] string scenarioId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var organizationId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var guid = McpToolHelper.ParseGuid(scenarioId, nameof(scenarioId));

        // Sent with only the organization, scenario GUID and acting user, like the other
        // non-fixture deletes.
        await mediator.Send(new Qualetro.Modules.Testing.Application.Commands.DeleteTestScenario.DeleteTestScenarioCommand(
            organizationId,
            guid,
            userId), cancellationToken);

        // Echoes the parsed scenario GUID under scenarioId.
        return JsonSerializer.Serialize(new
        {
            status = "deleted",
            scenarioId = guid
        }, McpToolHelper.JsonOptions);
    }
    #endregion
}
