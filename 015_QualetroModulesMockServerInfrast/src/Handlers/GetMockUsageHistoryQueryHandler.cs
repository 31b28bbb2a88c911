/*
 * Builds an organization's month-by-month mock request history, newest month first, over a span
 * clamped to 1 to 24 months. One query fetches every stored counter from the span's first month
 * onward. A loop then walks back from the current month and fills any month that has no counter
 * with zero, so the list always holds exactly the clamped number of entries.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Queries.GetMockUsageHistory;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class GetMockUsageHistoryQueryHandler(MockServerDbContext dbContext)
    : IQueryHandler<GetMockUsageHistoryQuery, MockUsageHistoryDto>
{
    public async Task<MockUsageHistoryDto> Handle(GetMockUsageHistoryQuery request, CancellationToken cancellationToken)
    {
        var months = Math.Clamp(request.Months, 1, 24);
        var now = DateTime.UtcNow;
        var currentMonthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        // The span includes the current month, so a request for 3 months made in May starts at
        // March.
        var startDate = currentMonthStart.AddMonths(-(months - 1));

        var counters = await dbContext.UsageCounters
            .AsNoTracking()
            .Where(c => c.OrganizationId == request.OrganizationId
                        && (c.Year > startDate.Year || (c.Year == startDate.Year && c.Month >= startDate.Month)))
            .OrderByDescending(c => c.Year)
            .ThenByDescending(c => c.Month)
            .Select(c => new { c.Year, c.Month, c.RequestCount })
            .ToListAsync(cancellationToken);

        var countersByMonth = counters.ToDictionary(
            c => (c.Year, c.Month),
            c => c.RequestCount);

        var items = new List<MockUsageMonthDto>(months);
        var cursor = new DateTime(now.Year, now.Month, 1);
        for (var i = 0; i < months; i++)
        {
            var used = countersByMonth.GetValueOrDefault((cursor.Year, cursor.Month), 0L);
            items.Add(new MockUsageMonthDto(cursor.Year, cursor.Month, used));
            cursor = cursor.AddMonths(-1);
        }

        return new MockUsageHistoryDto(items);
    }
}
