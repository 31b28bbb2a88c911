/*
 * A query for one project's scan profiles as a read-only list, keyed by a numeric organization id
 * and the project public id, requiring security:read and viewer access.
 */
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Queries.GetScanProfiles;

[RequirePermission("security:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetScanProfilesQuery(
    long OrganizationId,
    Guid ProjectPublicId) : IQuery<IReadOnlyList<ScanProfileDto>>, IProjectScoped;
