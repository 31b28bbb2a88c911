/*
 * A read-only query record naming one endpoint tag by organization, project, spec and tag IDs; it
 * yields an EndpointTagDto and is marked IProjectScoped.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetEndpointTagById;

/// <summary>
/// Access is declared through attributes: the specs:read permission and the Viewer project role,
/// with ProjectPublicId identifying the project.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetEndpointTagByIdQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid TagPublicId,
    Guid? VersionPublicId = null) : IQuery<EndpointTagDto>, IProjectScoped;
