/*
 * Deletes an organization's custom style guide rule: it loads the rule by public id and
 * organization, throws NotFoundException when none matches, then removes the row and saves.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteCustomStyleGuideRule;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteCustomStyleGuideRuleCommandHandler : ICommandHandler<DeleteCustomStyleGuideRuleCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    public DeleteCustomStyleGuideRuleCommandHandler(ApiDesignDbContext dbContext) { _dbContext = dbContext; }
    public async Task Handle(DeleteCustomStyleGuideRuleCommand request, CancellationToken cancellationToken)
    {
        // Filtering on OrganizationId as well means a rule owned by another organization is
        // reported as not found rather than removed.
        var rule = await _dbContext.OrgCustomStyleGuideRules
            .FirstOrDefaultAsync(r => r.PublicId == request.PublicId && r.OrganizationId == request.OrganizationId, cancellationToken)
            ?? throw new NotFoundException("Custom style guide rule not found.", "CUSTOM_RULE_NOT_FOUND");
        // Unlike the specification handler, this removes the tracked row outright instead of
        // calling an entity method.
        _dbContext.OrgCustomStyleGuideRules.Remove(rule);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
