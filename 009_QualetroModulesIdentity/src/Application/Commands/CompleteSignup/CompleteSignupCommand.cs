using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Modules.Identity.Domain.ValueObjects;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.CompleteSignup;

/// <summary>
/// Completes user + organization signup after Auth0 authentication.
/// </summary>
[RequireAuthenticatedUser]
public record CompleteSignupCommand(
    string Auth0Id,
    string Email,
    string? Name,
    string? AvatarUrl,
    bool EmailVerified,
    string OrgName,
    string? OrgDescription,
    string OrgSlug,
    UsageType UsageType = UsageType.Business,
    UtmAttribution? Utm = null,
    string? PreferredTimeZone = null) : ICommand<OrganizationDto>;
