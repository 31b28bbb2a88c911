/*
 * Resets one user's dashboard preferences for one organization back to the defaults. If no row
 * exists yet, it creates one. It then saves and returns the resulting values as a DTO. The lookup
 * is tracked, so SaveChangesAsync picks up the changes ResetToDefault makes to an existing row.
 */
using Qualetro.Modules.Identity.Application.Commands.ResetDashboardPreferences;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class ResetDashboardPreferencesCommandHandler : ICommandHandler<ResetDashboardPreferencesCommand, DashboardPreferencesDto>
{
    private readonly IdentityDbContext _dbContext;

    public ResetDashboardPreferencesCommandHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }
    public async Task<DashboardPreferencesDto> Handle(ResetDashboardPreferencesCommand request, CancellationToken cancellationToken)
    {
        var prefs = await _dbContext.UserDashboardPreferences
            .FirstOrDefaultAsync(p => p.UserId == request.UserId && p.OrganizationId == request.OrganizationId, cancellationToken);

        // The first time for this user and organization pair, a new row of defaults is added to
        // the context. Otherwise the existing entity is reset in place, and no second row is
        // created.
        if (prefs is null)
        {
            // Create default preferences
            prefs = UserDashboardPreferences.CreateDefault(request.UserId, request.OrganizationId);
            _dbContext.UserDashboardPreferences.Add(prefs);
        }
        else
        {
            prefs.ResetToDefault();
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The DTO is built from the entity after the save, so it shows the defaults that were just
        // stored.
        return new DashboardPreferencesDto(
            prefs.DefaultTimeRange,
            prefs.GetVisibleWidgetsList(),
            prefs.GetWidgetOrderList(),
            prefs.GetWidgetSizesDict(),
            prefs.CurrentLayout,
            prefs.GetFavoriteProjectIdsList());
    }
}
