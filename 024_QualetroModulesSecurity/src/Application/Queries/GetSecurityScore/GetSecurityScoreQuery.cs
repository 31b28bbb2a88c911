/*
 * Requests a project's security score within an organization, returned as a SecurityScoreResult
 * under the security:read permission attribute.
 */
using Qualetro.Modules.Security.Domain.Services;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Queries.GetSecurityScore;

[RequirePermission("security:read")]
[RequireProjectAccess]
public record GetSecurityScoreQuery(long OrganizationId, Guid ProjectPublicId) : IQuery<SecurityScoreResult>, IProjectScoped;
