using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Queries.GetSecurityTrend;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>One point a day for the last <c>Days</c> days (today included), from the daily snapshots.</summary>
public sealed class GetSecurityTrendQueryHandler(SecurityDbContext dbContext, ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetSecurityTrendQuery, SecurityTrendResponse>
{
    /// <summary>
    /// Upper bound on Days. With one point per day, a response holds at most a year.
    /// </summary>
    public const int MaxDays = 365;

    public async Task<SecurityTrendResponse> Handle(GetSecurityTrendQuery request, CancellationToken cancellationToken)
    {
        if (request.Days is < 1 or > MaxDays)
            throw ValidationException.ForProperty("Days", $"Days is between 1 and {MaxDays}.");
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Dates are UTC, so "today" changes at UTC midnight.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // With Days 7 and today the 10th, first is the 4th, which gives seven points including
        // today.
        var first = today.AddDays(1 - request.Days);
        // Keyed by date, so two snapshots of the project on the same date would make
        // ToDictionaryAsync throw.
        var snapshots = await dbContext.ScoreSnapshots.AsNoTracking()
            .Where(s => s.ProjectId == projectId && s.Date >= first)
            .ToDictionaryAsync(s => s.Date, cancellationToken);

        var points = Enumerable.Range(0, request.Days).Select(i =>
        {
            var date = first.AddDays(i);
            // A day without a snapshot gets a null score, zero counts and false. Gaps stay visible
            // instead of carrying the last score forward.
            return snapshots.TryGetValue(date, out var s)
                ? new SecurityTrendPoint(date, s.Score, s.CriticalCount, s.HighCount, s.MediumCount, s.LowCount, s.InfoCount, true)
                : new SecurityTrendPoint(date, null, 0, 0, 0, 0, 0, false);
        }).ToList();
        return new SecurityTrendResponse(points);
    }
}
