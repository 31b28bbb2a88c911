/*
 * Request record that updates one user's dashboard preferences within an organization and is typed
 * to yield a DashboardPreferencesDto.
 */
using MediatR;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.UpdateDashboardPreferences;

/// <summary>
/// Only UserId and OrganizationId are required; the six preference parameters default to null, so
/// callers can pass any subset by name.
/// </summary>
[Qualetro.Shared.Authorization.RequireAuthenticatedUser]
public record UpdateDashboardPreferencesCommand(
    long UserId,
    long OrganizationId,
    string? DefaultTimeRange = null,
    List<string>? VisibleWidgets = null,
    List<string>? WidgetOrder = null,
    Dictionary<string, string>? WidgetSizes = null,
    string? CurrentLayout = null,
    List<Guid>? FavoriteProjectIds = null
) : ICommand<DashboardPreferencesDto>;
