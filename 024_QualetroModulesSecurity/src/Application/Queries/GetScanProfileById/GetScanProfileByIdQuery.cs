/*
 * A query for one scan profile, found by a numeric organization id plus the project and scan
 * profile public ids, requiring security:read and project viewer access.
 */
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Queries.GetScanProfileById;

[RequirePermission("security:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetScanProfileByIdQuery(
    long  OrganizationId,
    Guid  ProjectPublicId,
    Guid  ScanProfilePublicId) : IQuery<ScanProfileDto>, IProjectScoped;
