/*
 * Immutable query message that identifies one merge request by organization, project, spec and
 * merge request public IDs, and is typed to return MergeRequestDetailDto.
 */
using Qualetro.Modules.ApiDesign.Application.Commands.CreateMergeRequest;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetMergeRequestDetail;

/// <summary>
/// Tagged with an organization membership requirement and a Viewer project role requirement.
/// </summary>
[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetMergeRequestDetailQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid MergeRequestPublicId,
    long UserId
) : IQuery<MergeRequestDetailDto>, IProjectScoped;
