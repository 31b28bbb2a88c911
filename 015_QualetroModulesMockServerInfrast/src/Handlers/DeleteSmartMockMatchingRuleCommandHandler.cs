/*
 * Deletes one smart mock matching rule of a mock server. It looks the rule up by public id through
 * its server's organization and skips rules already deleted. Absent, deleted or foreign rules
 * throw NotFoundException, and built-in rules throw ForbiddenException before anything is changed.
 * Otherwise the rule's Delete is called with the deleter and the change is saved.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.DeleteSmartMockMatchingRule;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class DeleteSmartMockMatchingRuleCommandHandler : ICommandHandler<DeleteSmartMockMatchingRuleCommand>
{
    private readonly MockServerDbContext _dbContext;

    public DeleteSmartMockMatchingRuleCommandHandler(MockServerDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteSmartMockMatchingRuleCommand request, CancellationToken cancellationToken)
    {
        var rule = await _dbContext.SmartMockMatchingRules
            .Include(r => r.MockServer)
            .FirstOrDefaultAsync(
                r => r.PublicId == request.RulePublicId
                     && r.MockServer.OrganizationId == request.OrganizationId
                     && !r.IsDeleted,
                cancellationToken);

        if (rule == null)
        {
            throw new NotFoundException(
                $"Matching rule {request.RulePublicId} not found.",
                "MATCHING_RULE_NOT_FOUND");
        }

        // The built-in check follows the not-found check, so a built-in rule of another
        // organization still reports not found rather than forbidden.
        if (rule.IsBuiltIn)
        {
            throw new ForbiddenException(
                "Built-in matching rules cannot be deleted. You can disable them instead.",
                "MATCHING_RULE_BUILTIN_DELETE");
        }

        rule.Delete(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
