using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.MergeBranch;

/// <summary>
/// Merging needs the "specs:branch" permission rather than "specs:write", plus Editor access
/// to the project given by ProjectPublicId. It returns no result.
/// </summary>
[RequirePermission("specs:branch")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record MergeBranchCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid BranchPublicId,
    long UserId) : ICommand, IProjectScoped;
