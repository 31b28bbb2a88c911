/*
 * Returns an organization's deprecation policy, falling back to fixed defaults when no row is
 * stored for it; the read is untracked because nothing is modified.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationPolicy;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetDeprecationPolicyQueryHandler
    : IQueryHandler<GetDeprecationPolicyQuery, DeprecationPolicyDto>
{
    private readonly ApiDesignDbContext _dbContext;

    public GetDeprecationPolicyQueryHandler(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<DeprecationPolicyDto> Handle(
        GetDeprecationPolicyQuery request,
        CancellationToken cancellationToken)
    {
        var policy = await _dbContext.OrgDeprecationPolicies
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.OrganizationId == request.OrganizationId, cancellationToken);

        if (policy == null)
        {
            // Positional defaults in the same order as the mapping below: 90 days minimum grace,
            // 14 days sunset phase, migration guide required, successor link not required,
            // approval, announcement notification and sunset reminders on, and reminder days as
            // the string "[30,14,7,1]".
            return new DeprecationPolicyDto(90, 14, true, false, true, true, true, "[30,14,7,1]");
        }

        // ReminderDaysBeforeSunset is passed through unparsed, matching the string form of the
        // default.
        return new DeprecationPolicyDto(
            policy.MinGracePeriodDays,
            policy.SunsetPhaseDays,
            policy.RequireMigrationGuide,
            policy.RequireSuccessorLink,
            policy.RequireApproval,
            policy.NotifyOnAnnouncement,
            policy.SendSunsetReminders,
            policy.ReminderDaysBeforeSunset);
    }
}
