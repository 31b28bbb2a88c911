/*
 * Returns one page of a mock server's request logs, newest first, along with the number of logs
 * that match the filters. The server is looked up by public id within the caller's organization.
 * Its internal id then scopes the log query and the rule lookup. Each optional filter is added to
 * a single no-tracking query only when its value is supplied.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Queries.GetRequestLogs;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class GetRequestLogsQueryHandler(
    MockServerDbContext dbContext)
    : IQueryHandler<GetRequestLogsQuery, MockRequestLogListDto>
{
    public async Task<MockRequestLogListDto> Handle(GetRequestLogsQuery request, CancellationToken cancellationToken)
    {
        var mockServer = await dbContext.MockServers
            .AsNoTracking()
            .Where(m => m.PublicId == request.MockServerPublicId &&
                        m.OrganizationId == request.OrganizationId)
            .Select(m => new { m.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // A server in another organization is handled the same as one that does not exist.
        if (mockServer is null)
        {
            throw new NotFoundException("Mock server not found.", "MOCK_SERVER_NOT_FOUND");
        }

        var query = dbContext.MockRequestLogs
            .AsNoTracking()
            .Where(l => l.MockServerId == mockServer.Id);

        if (!string.IsNullOrWhiteSpace(request.Method))
        {
            // Only the filter value is upper-cased, so a filter of "get" matches stored "GET" but
            // not stored "get".
            query = query.Where(l => l.RequestMethod == request.Method.ToUpperInvariant());
        }

        if (!string.IsNullOrWhiteSpace(request.PathContains))
        {
            query = query.Where(l => l.RequestPath.Contains(request.PathContains));
        }

        if (request.StatusCode.HasValue)
        {
            query = query.Where(l => l.ResponseStatusCode == request.StatusCode.Value);
        }

        if (request.WasProxied.HasValue)
        {
            query = query.Where(l => l.WasProxied == request.WasProxied.Value);
        }

        if (request.MatchedRulePublicId.HasValue)
        {
            // The rule must belong to this same server, so a rule id taken from another server
            // finds nothing here.
            var ruleId = await dbContext.MockRules
                .AsNoTracking()
                .Where(r => r.PublicId == request.MatchedRulePublicId.Value &&
                            r.MockServerId == mockServer.Id)
                .Select(r => (long?) r.Id)
                .FirstOrDefaultAsync(cancellationToken);

            if (ruleId.HasValue)
            {
                query = query.Where(l => l.MatchedRuleId == ruleId.Value);
            }
            else
            {
                // An unknown rule id returns an empty page with a count of 0 instead of dropping
                // the filter, and no count query runs.
                return new MockRequestLogListDto(Array.Empty<MockRequestLogDto>(), 0);
            }
        }

        if (!string.IsNullOrWhiteSpace(request.ResolvedVersion))
        {
            query = query.Where(l => l.ResolvedVersion == request.ResolvedVersion);
        }

        if (request.FromTimestamp.HasValue)
        {
            // Both timestamp bounds are inclusive, so a log stamped exactly at FromTimestamp or
            // ToTimestamp is kept.
            query = query.Where(l => l.Timestamp >= request.FromTimestamp.Value);
        }

        if (request.ToTimestamp.HasValue)
        {
            query = query.Where(l => l.Timestamp <= request.ToTimestamp.Value);
        }

        // The count runs before paging. For example, with 45 matches, Skip 40 and Take 20 return 5
        // logs and a total of 45.
        var totalCount = await query.CountAsync(cancellationToken);

        var logs = await query
            .OrderByDescending(l => l.Timestamp)
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(l => new MockRequestLogDto(
                l.PublicId,
                l.RequestMethod,
                l.RequestPath,
                l.RequestQuery,
                l.ResponseStatusCode,
                l.WasProxied,
                l.MatchedRule != null ? l.MatchedRule.Name : null,
                l.Timestamp,
                l.ElapsedMilliseconds,
                l.ResolvedVersion,
                l.WasFallback))
            .ToListAsync(cancellationToken);

        return new MockRequestLogListDto(logs, totalCount);
    }
}
