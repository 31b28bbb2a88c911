/*
 * Reads an organization's default versioning strategy as its stored JSON string, in one read-only
 * query that fetches only that column.
 */
using Qualetro.Modules.Identity.Application.Queries.GetOrgDefaultVersioningStrategy;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class GetOrgDefaultVersioningStrategyQueryHandler(IdentityDbContext dbContext)
    : IQueryHandler<GetOrgDefaultVersioningStrategyQuery, string?>
{
    public async Task<string?> Handle(GetOrgDefaultVersioningStrategyQuery request, CancellationToken cancellationToken)
    {
        // Null comes back both when no non-deleted organization has this id and when the stored
        // value is null, so callers cannot tell the two cases apart.
        return await dbContext.Organizations
            .AsNoTracking()
            .Where(o => o.Id == request.OrganizationId && !o.IsDeleted)
            .Select(o => o.DefaultVersioningStrategyJson)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
