/*
 * Resets the state a mock rule carries between requests. The rule is looked up by its public id
 * within the caller's organization, then the state manager clears whatever it holds for the rule's
 * internal id and reseeds it from the stored initial JSON when the rule is stateful. The handler
 * returns false when no rule matches and true otherwise.
 */
using MediatR;
using Qualetro.Modules.MockServer.Application.Commands.ResetMockRuleState;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class ResetMockRuleStateCommandHandler : ICommandHandler<ResetMockRuleStateCommand, bool>
{
    private readonly MockServerDbContext _dbContext;
    private readonly IStateManager _stateManager;

    public ResetMockRuleStateCommandHandler(
        MockServerDbContext dbContext,
        IStateManager stateManager)
    {
        _dbContext = dbContext;
        _stateManager = stateManager;
    }

    public async Task<bool> Handle(ResetMockRuleStateCommand request, CancellationToken cancellationToken)
    {
        // AsNoTracking is enough because the rule is only read here. A rule whose mock server
        // belongs to another organization yields null and so returns false.
        var rule = await _dbContext.MockRules
            .AsNoTracking()
            .Include(r => r.MockServer)
            .FirstOrDefaultAsync(r => r.PublicId == request.RulePublicId && r.MockServer.OrganizationId == request.OrganizationId, cancellationToken);

        if (rule == null) return false;

        // Reset comes before the reseed so a stateful rule ends with exactly its initial state. A
        // non-stateful rule, or one with null or empty initial JSON, is only cleared.
        _stateManager.ResetState(rule.Id);

        if (rule.IsStateful && !string.IsNullOrEmpty(rule.InitialStateJson))
        {
            _stateManager.InitializeState(rule.Id, rule.InitialStateJson);
        }

        return true;
    }
}
