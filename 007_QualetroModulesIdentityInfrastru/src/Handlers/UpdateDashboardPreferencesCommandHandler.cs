using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.UpdateDashboardPreferences;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Saves the fields a user sends for their dashboard in one organization; fields left null keep
/// their stored (or default) value. Returns the resulting preferences.
/// </summary>
public class UpdateDashboardPreferencesCommandHandler : ICommandHandler<UpdateDashboardPreferencesCommand, DashboardPreferencesDto>
{
    /// <summary>
    /// The default comparer is ordinal, so case must match too: "last7days" is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedTimeRanges =
        ["Yesterday", "Last7Days", "Last14Days", "Last30Days", "Last90Days"];

    private static readonly HashSet<string> AllowedWidgetSizes = ["full", "left", "right"];

    private readonly IdentityDbContext _dbContext;

    public UpdateDashboardPreferencesCommandHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<DashboardPreferencesDto> Handle(UpdateDashboardPreferencesCommand request, CancellationToken cancellationToken)
    {
        if (request.DefaultTimeRange is not null && !AllowedTimeRanges.Contains(request.DefaultTimeRange))
        {
            throw new ValidationException(
                $"Invalid time range: {request.DefaultTimeRange}. Allowed: {string.Join(", ", AllowedTimeRanges)}.",
                "INVALID_TIME_RANGE");
        }

        // A null WidgetSizes skips this check; otherwise only the first widget whose size is
        // outside the set is reported.
        var widgetWithInvalidSize = request.WidgetSizes?
            .Where(s => !AllowedWidgetSizes.Contains(s.Value))
            .Select(s => s.Key)
            .FirstOrDefault();
        if (widgetWithInvalidSize is not null)
        {
            throw new ValidationException(
                $"Invalid size for widget '{widgetWithInvalidSize}'. Allowed: full, left, right.",
                "INVALID_WIDGET_SIZE");
        }

        // Looked up only after validation, so an invalid request never reads or creates a row.
        var prefs = await _dbContext.UserDashboardPreferences
            .FirstOrDefaultAsync(p => p.UserId == request.UserId && p.OrganizationId == request.OrganizationId, cancellationToken);

        // The first save creates the row from the defaults, so omitted fields keep the defaults.
        if (prefs is null)
        {
            prefs = UserDashboardPreferences.CreateDefault(request.UserId, request.OrganizationId);
            _dbContext.UserDashboardPreferences.Add(prefs);
        }

        prefs.Update(
            request.DefaultTimeRange,
            request.VisibleWidgets,
            request.WidgetOrder,
            request.WidgetSizes,
            request.CurrentLayout,
            request.FavoriteProjectIds);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Built from the entity after the save, so the result holds the merged values, not only
        // the fields sent.
        return new DashboardPreferencesDto(
            prefs.DefaultTimeRange,
            prefs.GetVisibleWidgetsList(),
            prefs.GetWidgetOrderList(),
            prefs.GetWidgetSizesDict(),
            prefs.CurrentLayout,
            prefs.GetFavoriteProjectIdsList());
    }
}
