/*
 * Immutable request to change a spec's merge policy, addressed by organization, project and spec
 * IDs, whose result type is MergePolicyDto.
 */
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Queries.GetMergePolicy;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateMergePolicy;

/// <summary>
/// Tagged with the specs:write permission and the Editor project role, and also implements
/// IProjectScoped.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateMergePolicyCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    int MinReviewers,
    bool RequireAdminForBreaking,
    bool AutoMergeIfNoBreaking,
    bool RequireAllConflictsResolved,
    long UserId) : ICommand<MergePolicyDto>, IProjectScoped;
