/*
 * Builds the document_api prompt. It reads the active session, loads one API specification and its
 * endpoints through MediatR, and folds a trimmed JSON view of both into a single user chat
 * message. That message lists the documentation tools to call and picks one of two page outlines
 * from the audience argument. Both queries read the session's project ID, so the project check
 * must come before them.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using Microsoft.Extensions.AI;
using ModelContextProtocol.Server;
using Qualetro.Mcp.Tools;
using Qualetro.Modules.ApiDesign.Application.Queries.GetApiSpecById;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpoints;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Prompts;

[McpServerPromptType]
public class DocumentationPrompts
{
    [McpServerPrompt(Name = "document_api"), Description("Generate comprehensive API documentation including guides, tutorials, and examples. Creates documentation pages tailored to the target audience.")]
    public static async Task<IEnumerable<ChatMessage>> DocumentApi(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification to document")] string specId,
        [Description("Target audience: 'developer' (technical, code examples) or 'manager' (overview, capabilities)")] string audience = "developer",
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // Runs before the two queries below, whose ProjectPublicId!.Value reads assume a project
        // is set on the session.
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        // An organization stored on the session wins; the user's own organization is only the
        // fallback.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        // The string argument is turned into a Guid before any query is sent; "specId" names the
        // argument being parsed.
        var specGuid = McpToolHelper.ParseGuid(specId, "specId");
        var spec = await mediator.Send(new GetApiSpecByIdQuery(session.ProjectPublicId!.Value, specGuid, userId), cancellationToken);
        var endpoints = await mediator.Send(new GetEndpointsQuery(orgId, session.ProjectPublicId!.Value, specGuid, null, userId), cancellationToken);

        // Anything other than "developer", ignoring case, selects the manager outline: "Developer"
        // gives the developer view, while "dev" or a typo falls through to the manager one.
        var isDeveloperView = audience.Equals("developer", StringComparison.OrdinalIgnoreCase);

        var specJson = JsonSerializer.Serialize(new { spec.Name, spec.Description, spec.Version }, McpToolHelper.JsonOptions);
        // Each endpoint is cut to method, path and summary to keep the prompt short; the count
        // shown in the message is Items.Count, the number of items loaded, not a separate total.
        var endpointsJson = JsonSerializer.Serialize(endpoints.Items.Select(e => new { e.Method, e.Path, e.Summary }), McpToolHelper.JsonOptions);

        return
        [
            new ChatMessage(ChatRole.User, $"Generate comprehensive API documentation for \"{spec.Name}\" targeting {(isDeveloperView ? "developers" : "managers/stakeholders")}.\n\nSpec Overview:\n{specJson}\n\nEndpoints ({endpoints.Items.Count} total):\n{endpointsJson}\n\nSteps:\n1. Use `list_documentations` to find or create a documentation\n2. Create documentation pages using `create_doc_page` with Markdown content\n3. Organize pages into folders using `create_doc_folder`\n\n{(isDeveloperView
                ? "Developer Documentation Structure:\n- **Getting Started**: Authentication, base URL, quick start example\n- **Authentication**: Detailed auth guide (API keys, OAuth, tokens)\n- **Endpoints Reference**: One section per endpoint group with:\n  - Description and use case\n  - Request parameters and body\n  - Response format with examples\n  - Code examples (curl, JavaScript, Python)\n- **Error Handling**: Error codes, error response format, troubleshooting\n- **Rate Limits**: Rate limit details and best practices\n- **SDKs & Libraries**: Available SDKs and integration guides\n- **Changelog**: Version history and migration guides"
                : "Manager/Stakeholder Documentation Structure:\n- **Overview**: What the API does and its business value\n- **Capabilities**: Summary of available features and integrations\n- **Use Cases**: Common integration scenarios and success stories\n- **Security**: Authentication methods and data protection overview\n- **SLA & Limits**: Availability guarantees and usage limits\n- **Roadmap**: Upcoming features and planned improvements")}\n\nWrite in clear, professional Markdown. Include code blocks where appropriate.")
        ];
    }
}
