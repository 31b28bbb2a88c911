/*
 * A query for one scan run, found by a numeric organization id plus the project and scan run
 * public ids, requiring security:read and project viewer access.
 */
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Queries.GetScanRunById;

[RequirePermission("security:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetScanRunByIdQuery(
    long  OrganizationId,
    Guid  ProjectPublicId,
    Guid  ScanRunPublicId) : IQuery<ScanRunDto>, IProjectScoped;
