/*
 * Immutable request to update an organization header policy's name, description, enabled flag,
 * scopes and header component IDs, with HeaderPolicyDetailDto as its result type.
 */
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgHeaderPolicy;

/// <summary>
/// Scopes reuse HeaderPolicyScopeInput from the create-policy command namespace, and
/// ExpectedRowVersion carries the caller's row version as a byte array.
/// </summary>
[RequirePermission("org:manage-governance")]
public record UpdateOrgHeaderPolicyCommand(
    long OrganizationId,
    Guid HeaderPolicyPublicId,
    string Name,
    string? Description,
    bool IsEnabled,
    List<HeaderPolicyScopeInput> Scopes,
    List<Guid> HeaderComponentIds,
    long ModifierUserId,
    byte[] ExpectedRowVersion) : ICommand<HeaderPolicyDetailDto>;
