/*
 * Carries a full update of one project header policy: its name, description, enabled flag, scope
 * list and referenced header component ids. Its result is the policy's detail DTO.
 */
using Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateProjectHeaderPolicy;

/// <summary>
/// It is gated by the same specs:write permission and Editor role as the header component update.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateProjectHeaderPolicyCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid HeaderPolicyPublicId,
    string Name,
    string? Description,
    bool IsEnabled,
    List<HeaderPolicyScopeInput> Scopes,
    List<Guid> HeaderComponentIds,
    long ModifierUserId,
    byte[] ExpectedRowVersion) : ICommand<HeaderPolicyDetailDto>, IProjectScoped;
