/*
 * Query record requesting the detail of one mock request log as a MockRequestLogDetailDto, gated
 * on read permission and on project access.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.GetRequestLogDetail;

/// <summary>
/// Project access is resolved through the log named by LogPublicId, not through MockServerPublicId.
/// </summary>
[RequirePermission("mock-server:read")]
[RequireProjectAccessVia(ProjectScopedResource.MockRequestLog, "LogPublicId", TeamProjectRole.Viewer)]
public record GetRequestLogDetailQuery(
    long OrganizationId,
    Guid MockServerPublicId,
    Guid LogPublicId
) : IQuery<MockRequestLogDetailDto>;
