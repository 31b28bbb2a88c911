/*
 * Reports an organization's mock request usage for the current UTC month against the monthly limit
 * of its effective billing tier. Handle reads this month's usage counter, asks the billing module
 * for the tier, derives a percentage from the two, and pairs it with the start of the next UTC
 * month from GetNextMonthResetUtc.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Queries.GetMockUsageCurrent;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class GetMockUsageCurrentQueryHandler(
    MockServerDbContext dbContext,
    IBillingModule billing)
    : IQueryHandler<GetMockUsageCurrentQuery, MockUsageCurrentDto>
{
    public async Task<MockUsageCurrentDto> Handle(GetMockUsageCurrentQuery request, CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;

        var counter = await dbContext.UsageCounters
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.OrganizationId == request.OrganizationId
                && c.Year == now.Year && c.Month == now.Month, cancellationToken);

        // A missing counter row means nothing has been counted this month yet, so usage reads as
        // zero.
        var used = counter?.RequestCount ?? 0;

        var effectiveTier = await billing.GetEffectiveTierAsync(request.OrganizationId, cancellationToken);

        var limit = effectiveTier.Limits.MaxMockRequestsPerMonth;
        var isUnlimited = limit == int.MaxValue;
        // int.MaxValue marks an unlimited tier and reports 0 percent, and a zero limit also yields
        // 0 rather than dividing by zero; for example, 450 used of a 1000 limit gives 45.0 after
        // rounding to one decimal.
        var usagePercent = isUnlimited ? 0 : limit > 0 ? (double)used / limit * 100 : 0;

        var resetAt = GetNextMonthResetUtc(now);

        return new MockUsageCurrentDto(used, limit, isUnlimited, Math.Round(usagePercent, 1), resetAt, effectiveTier.Tier.ToString());
    }

    private static DateTimeOffset GetNextMonthResetUtc(DateTime now)
    {
        // December rolls over to January 1 of the following year because month 13 is not valid.
        var nextMonth = now.Month == 12
            ? new DateTime(now.Year + 1, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            : new DateTime(now.Year, now.Month + 1, 1, 0, 0, 0, DateTimeKind.Utc);
        return new DateTimeOffset(nextMonth);
    }
}
