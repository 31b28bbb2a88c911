/*
 * Command record for creating an organization on behalf of a creator user, returning an
 * OrganizationDto.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Modules.Identity.Domain.ValueObjects;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.CreateOrganization;

/// <summary>
/// It takes no organization id, since none exists yet; callers who omit the optional arguments get
/// UsageType.Personal, a null slug and no UTM attribution.
/// </summary>
[RequireAuthenticatedUser]
public record CreateOrganizationCommand(
    string Name,
    string? Description,
    long CreatorUserId,
    UsageType UsageType = UsageType.Personal,
    string? Slug = null,
    UtmAttribution? Utm = null)
    : ICommand<OrganizationDto>;
