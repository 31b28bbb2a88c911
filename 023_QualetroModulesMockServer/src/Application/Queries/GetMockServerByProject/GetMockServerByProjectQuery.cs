/*
 * Immutable request for one project's mock server details, typed through IQuery to yield a
 * MockServerDetailDto.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.GetMockServerByProject;

/// <summary>
/// BaseUrl is nullable, so callers may leave it out; IProjectScoped ties the query to
/// ProjectPublicId.
/// </summary>
[RequirePermission("mock-server:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetMockServerByProjectQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    string? BaseUrl) : IQuery<MockServerDetailDto>, IProjectScoped;
