/*
 * Requests setting a project-wide header policy to the IsEnabled state.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ToggleProjectHeaderPolicy;

/// <summary>
/// Gated like the spec-level toggle; the two records differ only by its SpecPublicId.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record ToggleProjectHeaderPolicyCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid HeaderPolicyPublicId,
    bool IsEnabled,
    long ModifierUserId
) : ICommand, IProjectScoped;
