/*
 * Enables or disables one smart mock matching rule of a mock server, found by its public id and
 * checked against the organization through the owning mock server. A deleted rule, or one under
 * another organization's server, raises the same not-found error.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.ToggleSmartMockMatchingRule;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class ToggleSmartMockMatchingRuleCommandHandler : ICommandHandler<ToggleSmartMockMatchingRuleCommand>
{
    private readonly MockServerDbContext _dbContext;

    public ToggleSmartMockMatchingRuleCommandHandler(MockServerDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(ToggleSmartMockMatchingRuleCommand request, CancellationToken cancellationToken)
    {
        var rule = await _dbContext.SmartMockMatchingRules
            .Include(r => r.MockServer)
            .FirstOrDefaultAsync(
                r => r.PublicId == request.RulePublicId
                    && r.MockServer.OrganizationId == request.OrganizationId
                    && !r.IsDeleted,
                cancellationToken);

        if (rule is null)
        {
            throw new NotFoundException(
                $"Matching rule {request.RulePublicId} not found.",
                "MATCHING_RULE_NOT_FOUND");
        }

        // A request for the rule's current state is accepted like any other and still records the
        // modifier before saving.
        if (request.IsEnabled)
            rule.Enable();
        else
            rule.Disable();

        rule.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
