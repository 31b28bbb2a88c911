/*
 * Enables or disables one organization-level smart mock matching rule, found by its public id, and
 * reaches the owning organization through the rule's org defaults. Deleted rules and rules of
 * other organizations both raise the same not-found error, with its own error code.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.ToggleOrgSmartMockRule;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class ToggleOrgSmartMockRuleCommandHandler : ICommandHandler<ToggleOrgSmartMockRuleCommand>
{
    private readonly MockServerDbContext _dbContext;

    public ToggleOrgSmartMockRuleCommandHandler(MockServerDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(ToggleOrgSmartMockRuleCommand request, CancellationToken cancellationToken)
    {
        var rule = await _dbContext.OrgSmartMockMatchingRules
            .Include(r => r.OrgDefaults)
            .FirstOrDefaultAsync(
                r => r.PublicId == request.RulePublicId
                    && r.OrgDefaults.OrganizationId == request.OrganizationId
                    && !r.IsDeleted,
                cancellationToken);

        if (rule is null)
        {
            throw new NotFoundException(
                $"Org matching rule {request.RulePublicId} not found.",
                "ORG_MATCHING_RULE_NOT_FOUND");
        }

        // Asking for the state the rule already has is not refused; the rule is still stamped with
        // the modifier and saved.
        if (request.IsEnabled)
            rule.Enable();
        else
            rule.Disable();

        rule.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
