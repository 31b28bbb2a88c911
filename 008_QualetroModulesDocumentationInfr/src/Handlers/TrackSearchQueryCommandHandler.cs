/*
 * Records a portal search, keeping one row per documentation, normalized term and UTC day. It
 * resolves the documentation's internal id and organization, normalizes the term, then updates the
 * matching row or inserts a new one, saving once at the end.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.TrackSearchQuery;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class TrackSearchQueryCommandHandler(DocumentationDbContext dbContext)
    : ICommandHandler<TrackSearchQueryCommand>
{
    public async Task Handle(
        TrackSearchQueryCommand request,
        CancellationToken cancellationToken)
    {
        // Query filters are bypassed, so the deleted check is applied explicitly here; only the id
        // and organization are loaded.
        var documentation = await dbContext.Documentations
            .IgnoreQueryFilters()
            .Where(d => d.PublicId == request.DocumentationPublicId && !d.IsDeleted)
            .Select(d => new { d.Id, d.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
        {
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");
        }

        // Trimming and lowercasing make "  Install Guide " and "install guide" the same term;
        // terms over 200 characters keep their first 200.
        var normalizedTerm = request.SearchTerm.Trim().ToLowerInvariant();
        if (normalizedTerm.Length > 200)
        {
            normalizedTerm = normalizedTerm[..200];
        }

        // The UTC date is used, so each day's tally rolls over at UTC midnight.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);

        var existingQuery = await dbContext.PortalSearchQueries
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(q =>
                q.DocumentationId == documentation.Id &&
                q.SearchTerm == normalizedTerm &&
                q.SearchDate == today,
                cancellationToken);

        // An existing row goes through IncrementCount; request.ResultCount is stored only when a
        // new row is created.
        if (existingQuery is not null)
        {
            existingQuery.IncrementCount();
        }
        else
        {
            var searchQuery = Domain.Entities.PortalSearchQuery.Create(
                documentation.Id,
                normalizedTerm,
                request.ResultCount,
                today,
                documentation.OrganizationId);
            dbContext.PortalSearchQueries.Add(searchQuery);
        }

        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
