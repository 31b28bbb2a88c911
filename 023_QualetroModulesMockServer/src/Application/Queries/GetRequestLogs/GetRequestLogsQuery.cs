/*
 * Query record requesting a filtered, paged list of mock request logs for one mock server as a
 * MockRequestLogListDto; every filter defaults to null, and paging defaults to Skip 0 and Take 50.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.GetRequestLogs;

/// <summary>
/// Project access is checked through the mock server named by MockServerPublicId, with the Viewer
/// role.
/// </summary>
[RequirePermission("mock-server:read")]
[RequireProjectAccessVia(ProjectScopedResource.MockServer, "MockServerPublicId", TeamProjectRole.Viewer)]
public record GetRequestLogsQuery(
    long OrganizationId,
    Guid MockServerPublicId,
    string? Method = null,
    string? PathContains = null,
    int? StatusCode = null,
    bool? WasProxied = null,
    Guid? MatchedRulePublicId = null,
    DateTime? FromTimestamp = null,
    DateTime? ToTimestamp = null,
    string? ResolvedVersion = null,
    int Skip = 0,
    int Take = 50
) : IQuery<MockRequestLogListDto>;
