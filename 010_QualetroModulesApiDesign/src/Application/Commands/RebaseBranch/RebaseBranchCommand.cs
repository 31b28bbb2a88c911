/*
 * Carries a request to rebase a branch of a spec, together with per-entity conflict resolutions
 * and the acting user; it declares no result type.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.RebaseBranch;

/// <summary>
/// Pairs one entity's public id with the resolution chosen for its rebase conflict.
/// </summary>
public record RebaseConflictResolutionInput(
    Guid EntityPublicId,
    RebaseResolutionType Resolution);

/// <summary>
/// The attributes ask for the specs:branch permission and the Editor role; Resolutions is a mutable
/// List.
/// </summary>
[RequirePermission("specs:branch")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record RebaseBranchCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid BranchPublicId,
    List<RebaseConflictResolutionInput> Resolutions,
    long UserId) : ICommand, IProjectScoped;
