/*
 * Carries the request to delete one mock server in an organization, requiring the manage
 * permission and project admin access looked up through MockServerPublicId.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.DeleteMockServer;

[RequirePermission("mock-server:manage")]
[RequireProjectAccessVia(ProjectScopedResource.MockServer, "MockServerPublicId", TeamProjectRole.Admin)]
public record DeleteMockServerCommand(
    long OrganizationId,
    Guid MockServerPublicId,
    long DeleterUserId
) : ICommand;
