/*
 * Deletes one organization-level smart mock matching rule. It looks the rule up by public id among
 * rules whose org defaults belong to the requesting organization and that are not already deleted,
 * calls the rule's Delete with the deleter, and saves. A rule that is absent, already deleted or
 * owned by another organization throws NotFoundException.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.DeleteOrgSmartMockRule;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class DeleteOrgSmartMockRuleCommandHandler : ICommandHandler<DeleteOrgSmartMockRuleCommand>
{
    private readonly MockServerDbContext _dbContext;

    public DeleteOrgSmartMockRuleCommandHandler(MockServerDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteOrgSmartMockRuleCommand request, CancellationToken cancellationToken)
    {
        var rule = await _dbContext.OrgSmartMockMatchingRules
            .Include(r => r.OrgDefaults)
            .FirstOrDefaultAsync(
                r => r.PublicId == request.RulePublicId &&
                     r.OrgDefaults.OrganizationId == request.OrganizationId &&
                     !r.IsDeleted,
                cancellationToken);

        if (rule == null)
        {
            throw new NotFoundException(
                $"Org matching rule {request.RulePublicId} not found.",
                "ORG_MATCHING_RULE_NOT_FOUND");
        }

        // The rule is tracked from the query, so SaveChangesAsync persists whatever Delete changed
        // on it.
        rule.Delete(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
