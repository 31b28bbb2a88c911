using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Notifications.Application.Queries.GetOrgNotificationDefaults;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

/// <summary>
/// Returns the organization's defaults for every known category; a category the organization
/// never set reports both channels enabled, as in UpdateOrgNotificationDefaultsCommandHandler.
/// </summary>
public class GetOrgNotificationDefaultsQueryHandler
    : IQueryHandler<GetOrgNotificationDefaultsQuery, OrgNotificationDefaultsDto>
{
    private readonly NotificationsDbContext _dbContext;

    public GetOrgNotificationDefaultsQueryHandler(NotificationsDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<OrgNotificationDefaultsDto> Handle(
        GetOrgNotificationDefaultsQuery request,
        CancellationToken cancellationToken)
    {
        // ToDictionaryAsync throws on a duplicate key, so two rows with the same Category for one
        // organization make this query fail.
        var defaults = await _dbContext.OrgNotificationDefaults
            .AsNoTracking()
            .Where(d => d.OrganizationId == request.OrganizationId)
            .ToDictionaryAsync(d => d.Category, cancellationToken);

        // The order and set of categories come from NotificationCategory.All; a stored row whose
        // category is not in that list is left out.
        var categories = NotificationCategory.All.Select(category =>
            defaults.TryGetValue(category, out var orgDefault)
                ? new CategoryPreferenceDto(category, orgDefault.InAppEnabled, orgDefault.EmailEnabled, false)
                : new CategoryPreferenceDto(category, true, true, false)).ToList();

        return new OrgNotificationDefaultsDto(categories);
    }
}
