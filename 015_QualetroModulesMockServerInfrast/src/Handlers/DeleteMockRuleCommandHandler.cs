/*
 * Deletes a mock rule found by its public id, scoped to the caller's organization through the
 * rule's mock server. It calls the entity's Delete with the deleting user and saves the change.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.DeleteMockRule;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.AspNetCore.Http;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Handler for DeleteMockRuleCommand.
/// </summary>
public class DeleteMockRuleCommandHandler : ICommandHandler<DeleteMockRuleCommand>
{
    private readonly MockServerDbContext _dbContext;

    public DeleteMockRuleCommandHandler(MockServerDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteMockRuleCommand request, CancellationToken cancellationToken)
    {
        // The organization filter goes through the rule's server, so a rule under another
        // organization's server is reported as not found. Include also loads that server onto the
        // tracked rule.
        var mockRule = await _dbContext.MockRules
            .Include(r => r.MockServer)
            .FirstOrDefaultAsync(r => r.PublicId == request.MockRulePublicId
                && r.MockServer.OrganizationId == request.OrganizationId, cancellationToken);

        if (mockRule == null)
        {
            throw new NotFoundException(
                $"Mock rule {request.MockRulePublicId} not found.",
                "MOCK_RULE_NOT_FOUND");
        }

        // The deleting user is handed to the entity, and SaveChangesAsync then persists whatever
        // Delete changed on the tracked rule.
        mockRule.Delete(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
