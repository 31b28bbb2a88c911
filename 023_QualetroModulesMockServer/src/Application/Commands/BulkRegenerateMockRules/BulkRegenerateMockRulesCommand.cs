using System;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.BulkRegenerateMockRules;

/// <summary>
/// Regenerates the mock rules of a project in one pass and returns the outcome.
/// </summary>
[RequirePermission("mock-server:manage")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record BulkRegenerateMockRulesCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    long ModifierUserId) : ICommand<BulkRegenerateMockRulesResultDto>, IProjectScoped;
