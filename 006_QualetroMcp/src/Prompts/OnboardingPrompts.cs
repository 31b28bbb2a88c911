/*
 * Builds the onboard_project prompt. It resolves a project from the argument or the session, then
 * runs four MediatR queries for the project, its specs, its test suites and its mock server. The
 * results are condensed into one user message with a requested guide outline and pointers to
 * follow-up tools. Test health is reduced to a suite count and a summed case count.
 */
using System.ComponentModel;
using System.Text.Json;
using MediatR;
using Microsoft.Extensions.AI;
using ModelContextProtocol.Server;
using Qualetro.Mcp.Tools;
using Qualetro.Modules.ApiDesign.Application.Queries.GetApiSpecs;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.MockServer.Application.Queries.GetMockServerByProject;
using Qualetro.Modules.Projects.Application.Queries.GetProjectById;
using Qualetro.Modules.Testing.Application.Queries.GetTestSuites;

namespace Qualetro.Mcp.Prompts;

[McpServerPromptType]
public class OnboardingPrompts
{
    [McpServerPrompt(Name = "onboard_project"), Description("Generate a project overview for a new team member. Summarizes specs, test health, mock server status, and documentation.")]
    public static async Task<IEnumerable<ChatMessage>> OnboardProject(
        McpServer server,
        McpSessionStore sessionStore,
        ICurrentUserService currentUser,
        IMediator mediator,
        [Description("Public ID (GUID) of the project to onboard to (uses session project if not provided)")] string? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var session = McpToolHelper.GetSession(server, sessionStore);
        // The project ID is resolved from the optional argument and the session together, so this
        // prompt does not call RequireProjectContext itself.
        var resolvedProjectId = McpToolHelper.ResolveProjectId(session, projectId);
        var userId = currentUser.GetRequiredUserId();
        // Session organization first, the user's organization as fallback, as in the other
        // prompts.
        var orgId = session.OrganizationId ?? currentUser.GetRequiredOrganizationId();

        var project = await mediator.Send(new GetProjectByIdQuery(resolvedProjectId, userId), cancellationToken);
        // Only ten specs are listed, but the message prints specs.TotalCount: a project with 25
        // specs shows "25 total" above a list of ten.
        var specs = await mediator.Send(new GetApiSpecsQuery(orgId, resolvedProjectId, userId, Take: 10), cancellationToken);
        // Every suite is loaded in one unbounded page, so the suite count and case sum cover them all.
        var testSuites = await mediator.Send(new GetTestSuitesQuery(orgId, resolvedProjectId, Take: int.MaxValue), cancellationToken);
        // A null result is reported as "Not configured" in the message; nothing else from the mock
        // server is used.
        var mockServer = await mediator.Send(new GetMockServerByProjectQuery(orgId, resolvedProjectId, null), cancellationToken);

        // Summed over every loaded suite; three suites with 4, 0 and 6 cases give 10.
        var totalTestCases = testSuites.Items.Sum(s => s.TestCaseCount);
        // Only the project's name, description and slug enter the prompt.
        var projectJson = JsonSerializer.Serialize(new { project.Name, project.Description, project.Slug }, McpToolHelper.JsonOptions);
        var specJson = JsonSerializer.Serialize(specs.Items.Select(s => new { s.Id, s.Name, s.Version, s.Description }), McpToolHelper.JsonOptions);

        return
        [
            new ChatMessage(ChatRole.User, $"Provide an onboarding overview of the project \"{project.Name}\".\n\nProject Details:\n{projectJson}\n\nAPI Specifications ({specs.TotalCount} total):\n{specJson}\n\nTest Health:\n- Total Test Suites: {testSuites.Items.Count}\n- Total Test Cases: {totalTestCases}\n\nMock Server: {(mockServer != null ? "Configured" : "Not configured")}\n\nPlease provide a structured onboarding guide covering:\n\n1. **Project Overview**: What this project does and its purpose\n2. **API Specifications**: Summary of each spec — what it covers, key endpoints, current version\n3. **Testing Status**: Which areas are well-tested vs need attention\n4. **Mock Server**: How to use the mock server for development\n5. **Getting Started**: Recommended first steps for a new team member\n6. **Key Areas**: Important endpoints or schemas to understand first\n\nUse the available Qualetro tools to explore specific details:\n- `get_spec` and `list_endpoints` for API details\n- `get_test_suite` for test details\n- `list_documentations` for available documentation")
        ];
    }
}
