/*
 * Deletes a batch of mock rules from one mock server of an organization and returns how many
 * matched. The server is found by public id and organization. Its rules are then loaded by
 * distinct public ids, each gets Delete with the deleting user's id, and one save commits them
 * all.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.BulkDeleteMockRules;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class BulkDeleteMockRulesCommandHandler : ICommandHandler<BulkDeleteMockRulesCommand, int>
{
    private readonly MockServerDbContext _dbContext;

    public BulkDeleteMockRulesCommandHandler(MockServerDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<int> Handle(BulkDeleteMockRulesCommand request, CancellationToken cancellationToken)
    {
        // An empty list returns 0 before the server lookup, so it never throws not-found, even for
        // an unknown server.
        if (request.RulePublicIds.Count == 0)
        {
            return 0;
        }

        var mockServer = await _dbContext.MockServers.FirstOrDefaultAsync(
            m => m.PublicId == request.MockServerPublicId && m.OrganizationId == request.OrganizationId,
            cancellationToken);

        if (mockServer == null)
        {
            throw new NotFoundException("Mock server not found.", "MOCK_SERVER_NOT_FOUND");
        }

        var ruleIds = request.RulePublicIds.Distinct().ToList();
        // Filtering on the server's internal Id skips ids that belong to other servers or don't
        // exist. For example, 3 ids with 1 foreign load 2 rules.
        var rules = await _dbContext.MockRules
            .Where(r => r.MockServerId == mockServer.Id && ruleIds.Contains(r.PublicId))
            .ToListAsync(cancellationToken);

        if (rules.Count == 0)
        {
            return 0;
        }

        foreach (var rule in rules)
        {
            rule.Delete(request.DeleterUserId);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
        // Returns the number of matched rules, which can be fewer than the number requested.
        return rules.Count;
    }
}
