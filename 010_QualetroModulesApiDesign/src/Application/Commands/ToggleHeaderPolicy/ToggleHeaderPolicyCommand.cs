using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ToggleHeaderPolicy;

/// <summary>
/// Specification-level toggle; needs specs:write and Admin on ProjectPublicId, and IsEnabled
/// states the wanted state for SpecPublicId.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record ToggleHeaderPolicyCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid HeaderPolicyPublicId,
    bool IsEnabled,
    long ModifierUserId
) : ICommand, IProjectScoped;
