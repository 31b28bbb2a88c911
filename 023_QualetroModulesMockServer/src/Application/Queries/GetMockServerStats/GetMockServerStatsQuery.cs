/*
 * Immutable request for one project's mock server statistics, typed through IQuery to yield a
 * MockServerStatsDto.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.GetMockServerStats;

/// <summary>
/// Carries the same read permission and Viewer role attributes as the details query, but takes no
/// base URL.
/// </summary>
[RequirePermission("mock-server:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetMockServerStatsQuery(
    long OrganizationId,
    Guid ProjectPublicId) : IQuery<MockServerStatsDto>, IProjectScoped;
