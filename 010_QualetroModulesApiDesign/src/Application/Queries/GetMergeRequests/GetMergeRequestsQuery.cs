/*
 * Immutable query message naming an organization, project, spec and requesting user, typed through
 * IQuery to return a MergeRequestListDto for that spec.
 */
using Qualetro.Modules.ApiDesign.Application.Commands.CreateMergeRequest;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetMergeRequests;

[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetMergeRequestsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    long UserId
) : IQuery<MergeRequestListDto>, IProjectScoped;
