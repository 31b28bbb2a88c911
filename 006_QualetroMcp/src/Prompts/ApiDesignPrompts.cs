/*
 * Builds MCP prompt handlers that each return a single user ChatMessage holding Markdown
 * instructions for an assistant. The three async handlers follow one sequence: resolve the session
 * through McpToolHelper, check org or project context, parse any id, send MediatR queries for
 * style guide rules, spec details or a validation report, then embed those results as JSON
 * serialized with the shared McpToolHelper.JsonOptions. GenerateSchema takes no services and does
 * no lookups; it only places its two arguments into the text.
 */
using System.ComponentModel;
using System.Text.Json;

using MediatR;

using Microsoft.Extensions.AI;

using ModelContextProtocol.Server;

using Qualetro.Mcp.Tools;
using Qualetro.Modules.ApiDesign.Application.Queries.GetApiSpecById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgStyleGuideRules;
using Qualetro.Modules.ApiDesign.Application.Queries.ValidateSpecStyleGuide;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Prompts;

/// <summary>
/// Prompts that load organization or project data and then return a single user message telling the
/// assistant which Qualetro tools to call.
/// </summary>
[McpServerPromptType]
public class ApiDesignPrompts
{
    /// <summary>
    /// Loads the organization's style guide rules and wraps them, with the caller's description, in
    /// a nine-step build plan. Only an org context is required, because no project or spec exists
    /// yet. The style argument is not validated, so any string, not only REST or GraphQL, is
    /// written into the first line of the message.
    /// </summary>
    [McpServerPrompt(Name = "design_api")]
    [Description("Design a new API from scratch based on a description. Loads the organization's style guide rules and provides step-by-step instructions to create a complete API specification using Qualetro tools.")]
    public static async Task<IEnumerable<ChatMessage>> DesignApi(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Description of the API to design (e.g., 'A REST API for managing a bookstore with books, authors, and orders')")]
    string description,
        [Description("API style: 'REST' (default) or 'GraphQL'")]
    string style = "REST",
        CancellationToken cancellationToken = default)
    {
        // The context check must follow this lookup, because it runs on the session object
        // returned here.
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireOrgContext();

        // An organization id on the session takes precedence, and the current user's organization
        // is used only when the session has none.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var rules = await mediator.Send(new GetOrgStyleGuideRulesQuery(orgId), cancellationToken);

        // The heading reports the full rule count but at most 20 rules are serialized. For
        // example, with 35 rules the text reads "35 rules" followed by a JSON array of 20. With
        // zero rules the section is an empty string, so the message carries no rules block.
        var rulesContext = rules.Count > 0
            ? $"\n\nOrganization Style Guide Rules ({rules.Count} rules):\n{JsonSerializer.Serialize(rules.Take(20), McpToolHelper.JsonOptions)}"
            : "";

        // A collection expression builds a one-element sequence. The raw interpolated string
        // strips the indentation set by its closing quotes, so the message lines start flush left.
        return
        [
            new ChatMessage(ChatRole.User, $"""
            Design a {style} API based on this description:

            {description}
            {rulesContext}

            Follow these steps using Qualetro tools:

            1. **Create Specification**: Use `create_spec` to create a new API specification
            2. **Define Schemas**: Use `create_schema` for each data model (request/response bodies)
            3. **Create Endpoints**: Use `create_endpoint` for each API endpoint
            4. **Add Parameters**: Use `add_parameter` for path, query, and header parameters
            5. **Set Request Bodies**: Use `set_request_body` for POST/PUT/PATCH endpoints
            6. **Add Responses**: Use `add_response` for success and error responses (200, 201, 400, 404, 500)
            7. **Organize**: Use `create_folder` and `move_endpoint_to_folder` to group related endpoints
            8. **Validate**: Use `validate_spec` and `lint_spec` to check the spec quality
            9. **Fix Issues**: Address any validation errors or style guide violations

            Design principles:
            - Use consistent naming conventions (plural nouns for collections)
            - Include pagination for list endpoints
            - Define proper error response schemas
            - Use appropriate HTTP methods and status codes
            - Add meaningful descriptions to all endpoints and schemas
            """),
        ];
    }

    /// <summary>
    /// Fetches the spec and its style guide validation report and asks the assistant to review
    /// both. This needs a project context because both queries are scoped to the session's project.
    /// </summary>
    [McpServerPrompt(Name = "review_spec")]
    [Description("Review an existing API specification for best practices, consistency, and completeness. Loads the spec details and validation report to provide actionable improvement suggestions.")]
    public static async Task<IEnumerable<ChatMessage>> ReviewSpec(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification to review")]
    string specId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // This check runs before ProjectPublicId is read with the null-forgiving operator further
        // down, so the order of these lines matters.
        session.RequireProjectContext();

        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        // The parameter's name is passed along with the raw string, letting the helper report
        // which argument it could not parse.
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));

        // The two queries are awaited one after the other. The spec lookup carries the user id,
        // while the validation query takes only org, project and spec.
        var spec = await mediator.Send(new GetApiSpecByIdQuery(session.ProjectPublicId!.Value, specGuid, userId), cancellationToken);
        var report = await mediator.Send(new ValidateSpecStyleGuideQuery(orgId, session.ProjectPublicId!.Value, specGuid), cancellationToken);

        // Only Name, Description and Version go into the prompt through an anonymous object, which
        // keeps the message short. The full report is serialized as it stands.
        var specSummary = JsonSerializer.Serialize(new { spec.Name, spec.Description, spec.Version }, McpToolHelper.JsonOptions);
        var reportSummary = JsonSerializer.Serialize(report, McpToolHelper.JsonOptions);

        return
        [
            new ChatMessage(ChatRole.User, $"""
            Review the API specification "{spec.Name}" and provide improvement suggestions.

            Spec Details:
            {specSummary}

            Validation Report:
            {reportSummary}

            Please analyze:
            1. **Completeness**: Are there missing endpoints, responses, or schemas?
            2. **Consistency**: Are naming conventions, parameter styles, and response formats consistent?
            3. **Best Practices**: Does the API follow REST/OpenAPI best practices?
            4. **Error Handling**: Are error responses properly defined (400, 401, 403, 404, 500)?
            5. **Documentation**: Do endpoints and schemas have clear descriptions?
            6. **Style Guide Compliance**: Address any violations from the validation report

            Use `get_endpoint` and `get_schema` tools to inspect specific elements.
            Use `update_endpoint`, `update_schema`, and other write tools to fix issues you find.
            """),
        ];
    }

    /// <summary>
    /// Like ReviewSpec, but it loads only the validation report and embeds it whole as the list of
    /// violations to fix. No user id is resolved here.
    /// </summary>
    [McpServerPrompt(Name = "fix_violations")]
    [Description("Automatically fix style guide violations in an API specification. Loads the current lint report and provides instructions to resolve each violation.")]
    public static async Task<IEnumerable<ChatMessage>> FixViolations(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification to fix")]
    string specId,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();

        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();
        var specGuid = McpToolHelper.ParseGuid(specId, nameof(specId));
        var report = await mediator.Send(new ValidateSpecStyleGuideQuery(orgId, session.ProjectPublicId!.Value, specGuid), cancellationToken);

        return
        [
            new ChatMessage(ChatRole.User, $"""
            Fix all style guide violations in this API specification.

            Current Violations:
            {JsonSerializer.Serialize(report, McpToolHelper.JsonOptions)}

            For each violation:
            1. Identify the affected endpoint, schema, or spec element
            2. Use the appropriate update tool (`update_endpoint`, `update_schema`, etc.) to fix it
            3. After fixing all violations, run `lint_spec` again to verify everything passes

            Prioritize fixes by severity: errors first, then warnings, then info.
            """),
        ];
    }

    /// <summary>
    /// This is synchronous and needs no session or context check. The example JSON and schema name
    /// are inserted verbatim, with the JSON placed inside a fenced json block, so a malformed
    /// example reaches the assistant unchanged.
    /// </summary>
    [McpServerPrompt(Name = "generate_schema")]
    [Description("Generate a JSON Schema from an example JSON object. Analyzes the structure and creates a proper schema definition.")]
    public static IEnumerable<ChatMessage> GenerateSchema(
        [Description("Example JSON object to generate schema from")]
    string exampleJson,
        [Description("Name for the generated schema (e.g., 'User', 'OrderResponse')")]
    string schemaName)
    {
        return
        [
            new ChatMessage(ChatRole.User, $"""
            Generate a JSON Schema from this example and create it in Qualetro.

            Schema Name: {schemaName}

            Example JSON:
            ```json
            {exampleJson}
            ```

            Instructions:
            1. Analyze the JSON structure to determine property types, required fields, and constraints
            2. Infer appropriate types: strings, numbers, booleans, arrays, nested objects
            3. Mark properties that appear to be required vs optional
            4. Add format hints where applicable (email, date-time, uri, uuid)
            5. Add meaningful descriptions for each property
            6. Use `create_schema` to create the schema in the active specification
            7. If the example contains nested objects, create separate schemas and use $ref references
            """),
        ];
    }
}
