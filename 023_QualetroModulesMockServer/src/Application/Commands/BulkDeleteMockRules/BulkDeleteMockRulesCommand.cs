using System;
using System.Collections.Generic;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.BulkDeleteMockRules;

/// <summary>
/// Deletes the supplied rule public-ids in a mock server. Returns the count deleted.
/// </summary>
[RequirePermission("mock-server:manage")]
[RequireProjectAccessVia(ProjectScopedResource.MockServer, nameof(MockServerPublicId), TeamProjectRole.Admin)]
public record BulkDeleteMockRulesCommand(
    long OrganizationId,
    Guid MockServerPublicId,
    IReadOnlyList<Guid> RulePublicIds,
    long DeleterUserId) : ICommand<int>;
