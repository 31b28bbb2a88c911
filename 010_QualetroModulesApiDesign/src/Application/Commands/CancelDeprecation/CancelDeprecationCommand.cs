/*
 * Carries the identifiers for cancelling a spec's deprecation plan within a project, plus the
 * modifying user.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CancelDeprecation;

/// <summary>
/// Needs both the specs:write permission and Editor access to the project.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CancelDeprecationCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid DeprecationPlanPublicId,
    long ModifierUserId) : ICommand, IProjectScoped;
