/*
 * Requests closing a spec branch within an organization and project.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CloseBranch;

/// <summary>
/// Gated by specs:branch, not specs:write, plus Editor access.
/// </summary>
[RequirePermission("specs:branch")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CloseBranchCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid BranchPublicId,
    long UserId) : ICommand, IProjectScoped;
