using System;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.ClearRequestLogs;

/// <summary>
/// Clears the request logs of a mock server.
/// </summary>
[RequirePermission("mock-server:manage")]
[RequireProjectAccessVia(ProjectScopedResource.MockServer, nameof(MockServerPublicId), TeamProjectRole.Admin)]
public record ClearRequestLogsCommand(long OrganizationId, Guid MockServerPublicId) : ICommand;
