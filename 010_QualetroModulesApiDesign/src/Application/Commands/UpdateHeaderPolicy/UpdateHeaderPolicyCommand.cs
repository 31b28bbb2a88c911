/*
 * A command record asking to update one header policy of a spec, including its scopes and header
 * component ids. It is answered with a HeaderPolicyDetailDto.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateHeaderPolicy;

/// <summary>
/// This needs the same permission and minimum role as the component update. Scopes reuses the
/// create command's input type, and record equality compares both lists and the row-version array
/// by reference.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(minimumRole: TeamProjectRole.Editor)]
public record UpdateHeaderPolicyCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid HeaderPolicyPublicId,
    string Name,
    string? Description,
    bool IsEnabled,
    List<HeaderPolicyScopeInput> Scopes,
    List<Guid> HeaderComponentIds,
    long ModifierUserId,
    byte[] ExpectedRowVersion)
    : ICommand<HeaderPolicyDetailDto>, IProjectScoped;
