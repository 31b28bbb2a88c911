/*
 * Command record asking to link an endpoint to a test case for a user; it returns no result.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.LinkEndpoint;

/// <summary>
/// Editor access is checked through the test case that TestCasePublicId identifies.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, "TestCasePublicId",
    TeamProjectRole.Editor)]
public record LinkEndpointCommand(
    long OrganizationId,
    Guid TestCasePublicId,
    Guid EndpointPublicId,
    long UserId) : ICommand;
