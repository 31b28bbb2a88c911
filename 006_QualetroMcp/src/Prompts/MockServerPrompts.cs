/*
 * Builds the generate_mock_rules prompt. After checking the session's project context, it loads
 * the endpoints of one specification via MediatR and embeds them as JSON in a single user message.
 * That message walks the assistant through making sure a mock server exists and creating rules for
 * each endpoint. The includeErrors flag only adds or drops the error-response lines of that
 * message.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using Microsoft.Extensions.AI;
using ModelContextProtocol.Server;
using Qualetro.Mcp.Tools;
using Qualetro.Modules.ApiDesign.Application.Queries.GetEndpoints;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Mcp.Prompts;

[McpServerPromptType]
public class MockServerPrompts
{
    [McpServerPrompt(Name = "generate_mock_rules"), Description("Generate mock server rules for all endpoints in an API specification. Creates realistic mock responses including success and error scenarios.")]
    public static async Task<IEnumerable<ChatMessage>> GenerateMockRules(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the API specification to generate mock rules for")] string specId,
        [Description("Include error response rules (400, 404, 500) in addition to success responses")] bool includeErrors = true,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        session.RequireProjectContext();
        var userId = currentUser.GetRequiredUserId();
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var specGuid = McpToolHelper.ParseGuid(specId, "specId");
        // The project ID comes from the session, which the RequireProjectContext call above must
        // have confirmed before this read.
        var endpoints = await mediator.Send(new GetEndpointsQuery(orgId, session.ProjectPublicId!.Value, specGuid, null, userId), cancellationToken);
        // Unlike the documentation prompt, the endpoint Id is kept, giving the assistant an
        // identifier to use in the get_endpoint and create_mock_rule steps the message lists.
        var endpointsJson = JsonSerializer.Serialize(endpoints.Items.Select(e => new { e.Id, e.Method, e.Path, e.Summary }), McpToolHelper.JsonOptions);

        // With includeErrors false the interpolation yields an empty string, so the response list
        // simply ends after the pagination line.
        return
        [
            new ChatMessage(ChatRole.User, $"Generate mock server rules for all endpoints in this specification.\n\nEndpoints ({endpoints.Items.Count} total):\n{endpointsJson}\n\nSteps:\n1. Ensure a mock server exists using `get_mock_server` or `create_mock_server`\n2. For each endpoint, use `create_mock_rule` to create mock rules\n3. Use `get_endpoint` to inspect each endpoint's response schemas for realistic mock data\n\nFor each endpoint, create:\n- **Success response** (200/201/204) with realistic example data matching the response schema\n- Use appropriate Content-Type headers (application/json)\n- Include pagination metadata for list endpoints\n{(includeErrors ? "- **400 Bad Request**: Invalid input with error message\n- **404 Not Found**: Resource not found response\n- **500 Internal Server Error**: Generic server error" : "")}\n\nMock data guidelines:\n- Use realistic but fake data (names, emails, dates)\n- Include multiple items in array responses (3-5 items)\n- Use consistent IDs (UUIDs) across related responses\n- Set appropriate response delays (50-200ms) for realism")
        ];
    }
}
