/*
 * A query for one security persona, found by a numeric organization id plus the project and
 * persona public ids, requiring security:read and project viewer access.
 */
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Queries.GetPersonaById;

[RequirePermission("security:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetPersonaByIdQuery(
    long  OrganizationId,
    Guid  ProjectPublicId,
    Guid  PersonaPublicId) : IQuery<SecurityPersonaDto>, IProjectScoped;
