/*
 * Applies an edit to a custom smart mock matching rule and returns its saved state as a DTO. The
 * rule is loaded only if it is not soft-deleted and belongs to a mock server of the requesting
 * organization, and built-in rules are refused. Checks then run in order on the faker type, the
 * regex pattern and duplicate conditions. Each check throws before the entity is changed, so a
 * failed request leaves the rule untouched and saves nothing.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.UpdateSmartMockMatchingRule;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text.RegularExpressions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Updates a custom (non-built-in) smart mock matching rule.
/// </summary>
public class UpdateSmartMockMatchingRuleCommandHandler
    : ICommandHandler<UpdateSmartMockMatchingRuleCommand, SmartMockMatchingRuleDto>
{
    private readonly MockServerDbContext _dbContext;
    private readonly IFakerService _fakerService;

    public UpdateSmartMockMatchingRuleCommandHandler(MockServerDbContext dbContext, IFakerService fakerService)
    {
        _dbContext = dbContext;
        _fakerService = fakerService;
    }

    public async Task<SmartMockMatchingRuleDto> Handle(UpdateSmartMockMatchingRuleCommand request, CancellationToken cancellationToken)
    {
        // Include loads the owning MockServer so the organization filter can apply. A rule from
        // another organization gets the same not-found error as a missing one.
        var rule = await _dbContext.SmartMockMatchingRules
            .Include(r => r.MockServer)
            .FirstOrDefaultAsync(r =>
                r.PublicId == request.RulePublicId
                && r.MockServer.OrganizationId == request.OrganizationId
                && !r.IsDeleted,
                cancellationToken);

        if (rule is null)
        {
            throw new NotFoundException($"Matching rule {request.RulePublicId} not found.", "MATCHING_RULE_NOT_FOUND");
        }

        if (rule.IsBuiltIn)
        {
            throw new ForbiddenException(
                "Built-in matching rules cannot be edited. You can only enable or disable them.",
                "MATCHING_RULE_BUILTIN_READONLY");
        }

        // Validate FakerType
        if (!_fakerService.IsKnownType(request.FakerType))
        {
            throw ValidationException.ForProperty(
                nameof(request.FakerType),
                $"Unknown faker type '{request.FakerType}'. Use a valid faker type (e.g., 'email', 'firstName', 'uuid').");
        }

        // Validate regex patterns
        if (request.ConditionType == MatchingConditionType.Regex)
        {
            try
            {
                // Constructing the Regex parses the pattern, so a malformed pattern throws
                // ArgumentException here, and the object is then discarded. Construction runs no
                // match, so the one-second timeout is never reached.
                _ = new Regex(request.ConditionDetails, RegexOptions.None, TimeSpan.FromSeconds(1));
            }
            catch (ArgumentException ex)
            {
                throw ValidationException.ForProperty(
                    nameof(request.ConditionDetails),
                    $"Invalid regex pattern: {ex.Message}");
            }
        }

        // Check for duplicate rule in MockServer (excluding current rule)
        var duplicateExists = await _dbContext.SmartMockMatchingRules
            .AnyAsync(r =>
                r.MockServerId == rule.MockServerId
                && r.Id != rule.Id
                && !r.IsBuiltIn
                && !r.IsDeleted
                && r.ConditionType == request.ConditionType
                && r.ConditionDetails == request.ConditionDetails
                && r.DataType == request.DataType, cancellationToken);

        // A duplicate is another live custom rule on the same mock server with equal condition
        // type, condition details and data type. CaseSensitive and FakerType are not compared, so
        // rules that differ only in those still conflict.
        if (duplicateExists)
        {
            throw new ConflictException(
                "A custom matching rule with the same condition already exists.",
                "MATCHING_RULE_DUPLICATE");
        }

        rule.Update(
            request.DataType,
            request.ConditionType,
            request.ConditionDetails,
            request.CaseSensitive,
            request.FakerType,
            request.Category,
            request.Remark,
            request.SortOrder);

        // Update and SetModified only change the tracked entity, and nothing is written until
        // SaveChangesAsync below.
        rule.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The DTO is read from the entity after saving, so it carries the values as they stand
        // after the save, including CreatedAt and ModifiedAt.
        return new SmartMockMatchingRuleDto(
            rule.PublicId,
            rule.DataType,
            rule.ConditionType,
            rule.ConditionDetails,
            rule.CaseSensitive,
            rule.FakerType,
            rule.Category,
            rule.Remark,
            rule.IsBuiltIn,
            rule.IsEnabled,
            rule.SortOrder,
            rule.CreatedAt,
            rule.ModifiedAt);
    }
}
