/*
 * A query for one project's security personas as a read-only list, keyed by a numeric organization
 * id and the project public id, requiring security:read and viewer access.
 */
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Queries.GetPersonas;

[RequirePermission("security:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetPersonasQuery(
    long OrganizationId,
    Guid ProjectPublicId) : IQuery<IReadOnlyList<SecurityPersonaDto>>, IProjectScoped;
