/*
 * Returns the stored state of one mock rule. The rule is found by its public id, limited to rules
 * whose mock server belongs to the requesting organization. The internal id found this way is the
 * key for the state manager's key-value map. A null result means no rule matched.
 */
using Qualetro.Modules.MockServer.Application.Queries.GetMockRuleState;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Shared.CQRS;

using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers
{
    public class GetMockRuleStateQueryHandler : IQueryHandler<GetMockRuleStateQuery, Dictionary<string, string>>
    {
        private readonly MockServerDbContext _dbContext;
        private readonly IStateManager _stateManager;

        public GetMockRuleStateQueryHandler(MockServerDbContext dbContext, IStateManager stateManager)
        {
            _dbContext = dbContext;
            _stateManager = stateManager;
        }

        public async Task<Dictionary<string, string>?> Handle(GetMockRuleStateQuery request, CancellationToken cancellationToken)
        {
            // Casting to long? makes FirstOrDefaultAsync return null instead of 0 when no rule
            // matches. That keeps a missing rule distinct from a real id.
            var ruleId = await _dbContext.MockRules
                .AsNoTracking()
                .Where(r =>
                    r.PublicId == request.RulePublicId &&
                    r.MockServer.OrganizationId == request.OrganizationId)
                .Select(r => (long?)r.Id)
                .FirstOrDefaultAsync(cancellationToken);

            if (!ruleId.HasValue)
                return null;

            return _stateManager.GetAllState(ruleId.Value);
        }
    }
}
