/*
 * A query record for the endpoint tags of one spec, returning an EndpointTagListDto; the version
 * ID is optional and defaults to null.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetEndpointTags;

/// <summary>
/// Gated by the same specs:read permission and Viewer project role as the single-tag query.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetEndpointTagsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId = null) : IQuery<EndpointTagListDto>, IProjectScoped;
