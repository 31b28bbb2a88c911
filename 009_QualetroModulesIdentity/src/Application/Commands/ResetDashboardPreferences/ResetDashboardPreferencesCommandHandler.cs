/*
 * Resets one user's dashboard preferences for one organization to the stored default. The row is
 * looked up by user and organization id; if it exists it is overwritten and saved. Build then
 * makes the response, filling in defaults for anything a missing row can't supply.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using Qualetro.Modules.Identity.Application.Common.Interfaces;
using Qualetro.Modules.Identity.Constants;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;

namespace Qualetro.Modules.Identity.Application.Commands.ResetDashboardPreferences;

public sealed class ResetDashboardPreferencesCommandHandler(
    IIdentityDbContext context,
    TimeProvider timeProvider)
    : IRequestHandler<ResetDashboardPreferencesCommand, DashboardPreferencesDto>
{
    public async Task<DashboardPreferencesDto> Handle(
        ResetDashboardPreferencesCommand request,
        CancellationToken cancellationToken)
    {
        // IgnoreQueryFilters lets this match a row that a global filter on the set would otherwise
        // hide, so that row is reset rather than skipped.
        DashboardPreferences? entity = await context.DashboardPreferences
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(
                p => p.UserId == request.UserId && p.OrganizationId == request.OrganizationId,
                cancellationToken);

        if (entity is null)
        {
            // Nothing to reset — return defaults without inserting an empty row.
            return Build(null);
        }

        entity.PreferencesJson = DbConstant.DashboardPreferencesDefault;
        entity.SchemaVersion = 1;
        entity.ModifiedAtUtc = timeProvider.GetUtcNow().UtcDateTime;
        await context.SaveChangesAsync(cancellationToken);

        return Build(entity);
    }

    /// <summary>
    /// With no row this yields a null PublicId, schema version 1, the default JSON and the current
    /// UTC time.
    /// </summary>
    private DashboardPreferencesDto Build(DashboardPreferences? entity)
    {
        return new DashboardPreferencesDto(
            entity?.PublicId,
            1,
            DbConstant.DashboardPreferencesDefault,
            entity?.ModifiedAtUtc ?? timeProvider.GetUtcNow().UtcDateTime);
    }
}
