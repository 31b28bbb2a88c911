using Qualetro.Modules.Identity.Contracts.Dtos;
using RequireAuthenticatedUser = Qualetro.Shared.Authorization.RequireAuthenticatedUserAttribute;
using CQRS = Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.ResetDashboardPreferences;

/// <summary>
/// Reverts the caller's preferences for the active organization to the
/// system default.
/// </summary>
[RequireAuthenticatedUser]
public record ResetDashboardPreferencesCommand(
    long UserId,
    long OrganizationId)
    : CQRS.ICommand<DashboardPreferencesDto>;
