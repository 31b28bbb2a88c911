/*
 * Renumbers a mock server's rules in the order given by the request. It loads every rule of the
 * server, matches the request's public ids against them, and rewrites each listed rule's position
 * starting from 1. All changes are saved in a single call at the end.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.ReorderMockRules;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class ReorderMockRulesCommandHandler : ICommandHandler<ReorderMockRulesCommand>
{
    private readonly MockServerDbContext _dbContext;

    public ReorderMockRulesCommandHandler(MockServerDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(ReorderMockRulesCommand request, CancellationToken cancellationToken)
    {
        var mockServer = await _dbContext.MockServers
            .FirstOrDefaultAsync(m => m.PublicId == request.MockServerPublicId && m.OrganizationId == request.OrganizationId, cancellationToken);

        if (mockServer == null)
        {
            throw new NotFoundException("Mock server not found.", "MOCK_SERVER_NOT_FOUND");
        }

        var allRules = await _dbContext.MockRules
            .Where(r => r.MockServerId == mockServer.Id)
            .ToListAsync(cancellationToken);

        var rulesByPublicId = allRules.ToDictionary(r => r.PublicId);

        // Write the index as a dense 1-based contiguous sequence (1, 2, 3…).
        var index = 1;
        // Rules not listed keep their old positions. For [C, A], C becomes 1 and A becomes 2. A
        // duplicate id is updated twice and keeps the later value: [A, B, A] gives B=2 and A=3.
        foreach (var publicId in request.RulePublicIds)
        {
            if (rulesByPublicId.TryGetValue(publicId, out var rule))
            {
                rule.Update(rule.Name, rule.Description, rule.PathPattern, rule.Method, index, rule.IsActive);
                rule.SetModified(request.ModifierUserId);
                index++;
            }
            else
            {
                // An unknown id throws before SaveChangesAsync runs, so positions already set
                // earlier in the loop are not saved.
                throw new NotFoundException($"Mock rule {publicId} not found in this mock server.", "MOCK_RULE_NOT_FOUND");
            }
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
