/*
 * Returns a user's dashboard preferences for one organization, falling back to defaults when none
 * are stored. Both the stored and the default entity pass through MapToDto, so callers get the
 * same DTO shape either way.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetDashboardPreferences;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class GetDashboardPreferencesQueryHandler : IQueryHandler<GetDashboardPreferencesQuery, DashboardPreferencesDto>
{
    private readonly IdentityDbContext _dbContext;

    public GetDashboardPreferencesQueryHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<DashboardPreferencesDto> Handle(
        GetDashboardPreferencesQuery request,
        CancellationToken cancellationToken)
    {
        var preferences = await _dbContext.UserDashboardPreferences
            .AsNoTracking()
            .FirstOrDefaultAsync(p =>
                p.UserId == request.UserId &&
                p.OrganizationId == request.OrganizationId,
                cancellationToken);

        // The default entity is built in memory only; it is never added to the context or saved,
        // so each call without a stored row builds fresh defaults.
        if (preferences is null)
        {
            return MapToDto(UserDashboardPreferences.CreateDefault(request.UserId, request.OrganizationId));
        }

        return MapToDto(preferences);
    }

    /// <summary>
    /// Uses the entity's Get helpers to turn its stored widget, size and favorite-project values
    /// into the list and dictionary forms the DTO carries; DefaultTimeRange and CurrentLayout are
    /// copied as they are.
    /// </summary>
    private static DashboardPreferencesDto MapToDto(UserDashboardPreferences prefs)
    {
        return new DashboardPreferencesDto(
            DefaultTimeRange: prefs.DefaultTimeRange,
            VisibleWidgets: prefs.GetVisibleWidgetsList(),
            WidgetOrder: prefs.GetWidgetOrderList(),
            WidgetSizes: prefs.GetWidgetSizesDict(),
            CurrentLayout: prefs.CurrentLayout,
            FavoriteProjectIds: prefs.GetFavoriteProjectIdsList()
        );
    }
}
