using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ForceAdvanceDeprecation;

/// <summary>
/// Command to force-advance a deprecation schedule to the next phase.
/// </summary>
[RequirePermission("org:manage-governance")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ForceAdvanceDeprecationCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    string EntityType,
    Guid EntityPublicId,
    string Justification,
    long ActorUserId) : ICommand, IProjectScoped;
