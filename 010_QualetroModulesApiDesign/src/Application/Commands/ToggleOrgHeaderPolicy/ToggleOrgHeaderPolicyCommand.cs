/*
 * Asks to set an organization-level header policy to the IsEnabled state.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ToggleOrgHeaderPolicy;

/// <summary>
/// Unlike the project toggle, it has no RequireProjectAccess and is not IProjectScoped.
/// </summary>
[RequirePermission("org:manage-governance")]
public record ToggleOrgHeaderPolicyCommand(
    long OrganizationId,
    Guid HeaderPolicyPublicId,
    bool IsEnabled,
    long ModifierUserId
) : ICommand;
