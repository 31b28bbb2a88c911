/*
 * Updates one custom smart-mock matching rule in an organization. The rule is looked up by public
 * id, and soft-deleted rules or rules under another organization's defaults count as not found.
 * Before anything changes, the faker type must be known to IFakerService and a Regex condition
 * must compile. The condition must also not duplicate another live rule under the same defaults
 * row. After that the rule is updated, stamped as modified, saved and returned as a DTO.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.UpdateOrgSmartMockRule;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class UpdateOrgSmartMockRuleCommandHandler : ICommandHandler<UpdateOrgSmartMockRuleCommand, OrgSmartMockMatchingRuleDto>
{
    private readonly MockServerDbContext _dbContext;
    private readonly IFakerService _fakerService;

    public UpdateOrgSmartMockRuleCommandHandler(MockServerDbContext dbContext, IFakerService fakerService)
    {
        _dbContext = dbContext;
        _fakerService = fakerService;
    }

    public async Task<OrgSmartMockMatchingRuleDto> Handle(UpdateOrgSmartMockRuleCommand request, CancellationToken cancellationToken)
    {
        // The filter goes through the OrgDefaults navigation, so ownership is checked in the same
        // query that loads the rule.
        var rule = await _dbContext.OrgSmartMockMatchingRules
            .Include(r => r.OrgDefaults)
            .FirstOrDefaultAsync(r => r.PublicId == request.RulePublicId && r.OrgDefaults!.OrganizationId == request.OrganizationId && !r.IsDeleted, cancellationToken);

        if (rule == null)
            throw new NotFoundException($"Org matching rule {request.RulePublicId} not found.", "ORG_MATCHING_RULE_NOT_FOUND");

        // Validate faker type
        if (!_fakerService.IsKnownType(request.FakerType))
        {
            throw ValidationException.ForProperty("FakerType", $"Unknown faker type '{request.FakerType}'. Use a valid faker type (e.g., 'email', 'firstName', 'uuid').");
        }

        // For Regex conditions, validate the pattern at write time (throws ArgumentException on invalid patterns)
        if (request.ConditionType == MatchingConditionType.Regex)
        {
            try
            {
                // Only whether the pattern parses matters, because the instance is thrown away.
                // The one-second timeout limits matching, not construction.
                _ = new Regex(request.ConditionDetails, RegexOptions.None, TimeSpan.FromSeconds(1));
            }
            catch (ArgumentException ex)
            {
                throw ValidationException.ForProperty("ConditionDetails", $"Invalid regex pattern: {ex.Message}");
            }
        }

        // Check for duplicates (same condition within the same org, excluding self)
        var duplicateExists = await _dbContext.OrgSmartMockMatchingRules.AnyAsync(r =>
            r.OrgDefaultsId == rule.OrgDefaultsId &&
            r.Id != rule.Id &&
            !r.IsDeleted &&
            r.ConditionType == request.ConditionType &&
            r.ConditionDetails == request.ConditionDetails &&
            r.DataType == request.DataType, cancellationToken);

        // Two rules are duplicates when data type, condition type and condition details are all
        // equal. CaseSensitive, FakerType and the other fields are not part of this check. The
        // rule being edited is excluded, so saving it with an unchanged condition does not
        // conflict with itself.
        if (duplicateExists)
        {
            throw new ConflictException("A custom matching rule with the same condition already exists.", "ORG_MATCHING_RULE_DUPLICATE");
        }

        // All validation above has already passed, so a rejected request leaves the tracked entity
        // unchanged.
        rule.Update(request.DataType, request.ConditionType, request.ConditionDetails, request.CaseSensitive,
            request.FakerType, request.Category, request.Remark, request.SortOrder);
        rule.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // IsEnabled is reported as stored, because this command does not change it.
        return new OrgSmartMockMatchingRuleDto(
            rule.PublicId,
            rule.DataType,
            rule.ConditionType,
            rule.ConditionDetails,
            rule.CaseSensitive,
            rule.FakerType,
            rule.Category,
            rule.Remark,
            rule.IsEnabled,
            rule.SortOrder,
            rule.CreatedAt,
            rule.ModifiedAt);
    }
}
