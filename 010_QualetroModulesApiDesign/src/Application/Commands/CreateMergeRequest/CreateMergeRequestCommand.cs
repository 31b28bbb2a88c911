using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateMergeRequest;

/// <summary>
/// Needs the branch permission plus project access at Editor role or higher; IProjectScoped ties the
/// access check to ProjectPublicId.
/// </summary>
[RequirePermission("specs:branch")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateMergeRequestCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid BranchPublicId,
    string Title,
    string? Description,
    List<long> ReviewerUserIds,
    long CreatorUserId) : ICommand<MergeRequestDto>, IProjectScoped;
