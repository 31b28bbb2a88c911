/*
 * Query record that asks for the detail DTO of one security scheme component. The component is
 * located by organization id, then project, spec and component public ids, and the query also
 * carries the requesting user's id.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.SecuritySchemeComponents;

/// <summary>
/// Carries both the specs:read permission and a Viewer project-access requirement.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSecuritySchemeComponentByIdQuery(
    long   OrganizationId,
    Guid   ProjectPublicId,
    Guid   SpecPublicId,
    Guid   SecuritySchemeComponentPublicId,
    long   UserId
) : IQuery<SecuritySchemeComponentDetailDto>, IProjectScoped;
