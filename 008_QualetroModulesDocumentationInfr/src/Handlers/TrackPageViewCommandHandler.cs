/*
 * Counts a page view on the documentation portal for the current UTC day. The page is resolved to
 * a doc page or API endpoint target. The hashed client IP is checked against the day's visitor
 * list for the whole documentation, and a visitor row is added when it is missing. One daily view
 * aggregate per target is then found or created and incremented. The visitor row and the aggregate
 * are committed together in a single SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.TrackPageView;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class TrackPageViewCommandHandler : ICommandHandler<TrackPageViewCommand>
{
    private readonly DocumentationDbContext _dbContext;

    public TrackPageViewCommandHandler(DocumentationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(TrackPageViewCommand request, CancellationToken cancellationToken)
    {
        PortalPageTarget target = await PortalPageTargetResolver.ResolveAsync(
            _dbContext, request.PageId, cancellationToken)
            ?? throw new NotFoundException("Documentation page not found.", "PAGE_NOT_FOUND");

        string ipHash = HashIpAddress(request.IpAddress);
        // The day boundary is taken in UTC, so every aggregate and visitor row is keyed by the UTC
        // calendar date.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);

        // Uniqueness is scoped to documentation, date and IP hash, not to the page. For example,
        // one IP viewing page A and then page B on the same day yields isNewVisitor true for A's
        // aggregate and false for B's.
        bool isNewVisitor = !await _dbContext.PortalDailyVisitors
            .AnyAsync(v => v.DocumentationId == target.DocumentationId
                        && v.VisitDate == today
                        && v.IpHash == ipHash, cancellationToken);

        if (isNewVisitor)
        {
            PortalDailyVisitor visitor = PortalDailyVisitor.Create(
                target.DocumentationId, today, ipHash);
            _dbContext.PortalDailyVisitors.Add(visitor);
        }

        // Upsert the page view aggregate for today
        PortalPageView? pageView = await _dbContext.PortalPageViews
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(v => v.DocPageId == target.DocPageId
                                   && v.ApiSpecSnapshotId == target.ApiSpecSnapshotId
                                   && v.EndpointMethod == target.EndpointMethod
                                   && v.EndpointPath == target.EndpointPath
                                   && v.ViewDate == today, cancellationToken);

        // The lookup above matches all four target fields plus the date, so each doc page or
        // endpoint gets its own row per day, created here on the first view.
        if (pageView is null)
        {
            pageView = target.DocPageId.HasValue
                ? PortalPageView.Create(target.DocPageId.Value, target.DocumentationId, today,
                    target.OrganizationId)
                : PortalPageView.CreateForApiReference(target.ApiSpecSnapshotId!.Value,
                    target.DocumentationId, target.EndpointMethod!, target.EndpointPath!, today,
                    target.OrganizationId);
            _dbContext.PortalPageViews.Add(pageView);
        }

        // The flag tells the aggregate whether this view also counts as a new unique visitor.
        pageView.IncrementView(isNewVisitor);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Uses the same SHA-256 hashing as the feedback handler, so the same IP yields the same hash
    /// in both tables.
    /// </summary>
    internal static string HashIpAddress(string ipAddress) => Hashing.Sha256HexLower(ipAddress);
}
