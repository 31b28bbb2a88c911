/*
 * Command record for inviting an email address into an organization with a member role and,
 * optionally, a custom role; it returns an InviteDto.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.CreateInvite;

/// <summary>
/// Carries three attribute requirements and also implements IOrgContextScoped; CustomRolePublicId
/// defaults to null, so callers may omit it.
/// </summary>
[RequirePermission("org:manage-members")]
[RequireVerifiedEmail]
[RequireOrgContextMatch]
public record CreateInviteCommand(
    Guid OrganizationPublicId,
    string Email,
    MemberRole Role,
    long InvitedByUserId,
    Guid? CustomRolePublicId = null)
    : ICommand<InviteDto>, IOrgContextScoped;
