using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Queries.GetRequestLogDetail;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Read-only handler for one logged request of a mock server, with its full request and response.
/// </summary>
public class GetRequestLogDetailQueryHandler(
    MockServerDbContext dbContext)
    : IQueryHandler<GetRequestLogDetailQuery, MockRequestLogDetailDto>
{
    public async Task<MockRequestLogDetailDto> Handle(GetRequestLogDetailQuery request, CancellationToken cancellationToken)
    {
        // The server must belong to the caller's organization; a server of another organization is
        // reported as not found, the same as a missing one.
        var mockServer = await dbContext.MockServers
            .AsNoTracking()
            .Where(m => m.PublicId == request.MockServerPublicId &&
                        m.OrganizationId == request.OrganizationId)
            .Select(m => new { m.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (mockServer is null)
        {
            throw new NotFoundException("Mock server not found.", "MOCK_SERVER_NOT_FOUND");
        }

        // The log is looked up within this server only, so a log id of another server is not
        // found.
        var log = await dbContext.MockRequestLogs
            .AsNoTracking()
            .Where(l => l.PublicId == request.LogPublicId && l.MockServerId == mockServer.Id)
            .Select(l => new
            {
                l.PublicId,
                MatchedRulePublicId = l.MatchedRule != null ? (Guid?)l.MatchedRule.PublicId : null,
                MatchedRuleName = l.MatchedRule != null ? l.MatchedRule.Name : null,
                l.RequestMethod,
                l.RequestPath,
                l.RequestQuery,
                l.RequestHeaders,
                l.RequestBody,
                l.ClientIp,
                l.ResponseStatusCode,
                l.ResponseHeaders,
                l.ResponseBody,
                l.WasProxied,
                l.Timestamp,
                l.ElapsedMilliseconds,
                l.ResolvedVersion,
                l.VersioningStrategy,
                l.WasFallback
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (log is null)
        {
            throw new NotFoundException("Request log not found.", "REQUEST_LOG_NOT_FOUND");
        }

        // MatchedRuleName is empty when no rule matched; MatchedRuleId is then null.
        return new MockRequestLogDetailDto(
            log.PublicId,
            log.MatchedRulePublicId,
            log.MatchedRuleName ?? string.Empty,
            log.RequestMethod,
            log.RequestPath,
            log.RequestQuery ?? string.Empty,
            log.RequestHeaders ?? string.Empty,
            log.RequestBody,
            log.ClientIp ?? string.Empty,
            log.ResponseStatusCode,
            log.ResponseHeaders ?? string.Empty,
            log.ResponseBody,
            log.WasProxied,
            log.Timestamp,
            log.ElapsedMilliseconds,
            log.ResolvedVersion,
            log.VersioningStrategy,
            log.WasFallback);
    }
}
