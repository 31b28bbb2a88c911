using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.RemoveOrganizationLogo;

/// <summary>Command to remove the logo from an Organization.</summary>
/// <remarks>
/// <para><see cref="RequirePermissionAttribute"/> → "org:manage-settings".</para>
/// <para><see cref="RequireOrgContextMatchAttribute"/> — verifies that
/// <see cref="OrganizationPublicId"/> matches the caller's organization context.</para>
/// </remarks>
/// <param name="OrganizationPublicId">The Organization's public ID.</param>
/// <param name="UserId">The acting user's internal user ID.</param>
[RequirePermission("org:manage-settings")]
[RequireOrgContextMatch]
public record RemoveOrganizationLogoCommand(
    Guid OrganizationPublicId,
    long UserId
) : ICommand, IOrgContextScoped;
