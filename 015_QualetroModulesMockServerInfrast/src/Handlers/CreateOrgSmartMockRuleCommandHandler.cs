/*
 * Creates an organization-wide custom smart mock matching rule. The handler first loads the
 * organization's defaults row, creating and saving one when it is absent, because the rule and the
 * duplicate check both need that row's Id. It then validates the faker type and, for regex
 * conditions, the pattern syntax. It rejects a rule that repeats a non-deleted one with the same
 * condition type, details and data type. Finally it saves the rule and returns its DTO.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.CreateOrgSmartMockRule;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.AspNetCore.Http;
using ValidationException = Qualetro.Shared.Exceptions.ValidationException;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Handler for CreateOrgSmartMockRuleCommand.
/// Creates an org-level custom smart mock matching rule.
/// </summary>
public class CreateOrgSmartMockRuleCommandHandler
    : ICommandHandler<CreateOrgSmartMockRuleCommand, OrgSmartMockMatchingRuleDto>
{
    private readonly MockServerDbContext _dbContext;
    /// <summary>
    /// The faker service is used only to check that the requested FakerType is known.
    /// </summary>
    private readonly IFakerService _fakerService;

    public CreateOrgSmartMockRuleCommandHandler(
        MockServerDbContext dbContext,
        IFakerService fakerService)
    {
        _dbContext = dbContext;
        _fakerService = fakerService;
    }

    public async Task<OrgSmartMockMatchingRuleDto> Handle(
        CreateOrgSmartMockRuleCommand request,
        CancellationToken cancellationToken)
    {
        // Get or create org defaults
        var defaults = await _dbContext.OrgMockServerDefaults
            .FirstOrDefaultAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken);

        // The defaults row is saved at once, not together with the rule, so that defaults.Id is
        // available for the duplicate query and for the rule's foreign key.
        if (defaults == null)
        {
            defaults = OrgMockServerDefaults.CreateDefault(request.OrganizationId);
            defaults.SetCreated(request.CreatorUserId);
            _dbContext.OrgMockServerDefaults.Add(defaults);
            try
            {
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateException)
            {
                // Any DbUpdateException is treated as the row having been inserted by another
                // request in the meantime. The failed entity is detached so the later save does
                // not retry it, and the row is reloaded. FirstAsync throws if no such row exists
                // after all.
                _dbContext.Entry(defaults).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                defaults = await _dbContext.OrgMockServerDefaults
                    .FirstAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken);
            }
        }

        // Validate faker type is known
        if (!_fakerService.IsKnownType(request.FakerType))
        {
            throw ValidationException.ForProperty(nameof(request.FakerType),
                $"Unknown faker type '{request.FakerType}'. Use a valid faker type (e.g., 'email', 'firstName', 'uuid').");
        }

        // Validate regex pattern for Regex matching type
        if (request.ConditionType == MatchingConditionType.Regex)
        {
            try
            {
                // The Regex is built only to check the pattern syntax and is then discarded. A
                // null pattern also lands in the catch below, because ArgumentNullException
                // derives from ArgumentException.
                _ = new Regex(request.ConditionDetails, RegexOptions.None, TimeSpan.FromSeconds(1));
            }
            catch (ArgumentException ex)
            {
                throw ValidationException.ForProperty(nameof(request.ConditionDetails),
                    $"Invalid regex pattern: {ex.Message}");
            }
        }

        // Check for duplicate org-level rule
        var isDuplicate = await _dbContext.OrgSmartMockMatchingRules.AnyAsync(r =>
            r.OrgDefaultsId == defaults.Id &&
            !r.IsDeleted &&
            r.ConditionType == request.ConditionType &&
            r.ConditionDetails == request.ConditionDetails &&
            r.DataType == request.DataType, cancellationToken);

        if (isDuplicate)
        {
            throw new ConflictException(
                "A custom matching rule with the same condition already exists.",
                "ORG_MATCHING_RULE_DUPLICATE");
        }

        // New rules always start enabled, whatever the request holds.
        var entity = OrgSmartMockMatchingRule.Create(
            organizationId: request.OrganizationId,
            orgDefaultsId: defaults.Id,
            dataType: request.DataType,
            conditionType: request.ConditionType,
            conditionDetails: request.ConditionDetails,
            caseSensitive: request.CaseSensitive,
            fakerType: request.FakerType,
            category: request.Category,
            remark: request.Remark,
            isEnabled: true,
            sortOrder: request.SortOrder);

        entity.SetCreated(request.CreatorUserId);
        _dbContext.OrgSmartMockMatchingRules.Add(entity);
        // The save runs last, so a validation or duplicate failure above leaves no rule. The
        // defaults row created earlier in this call stays saved.
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new OrgSmartMockMatchingRuleDto(
            Id: entity.PublicId,
            DataType: entity.DataType,
            ConditionType: entity.ConditionType,
            ConditionDetails: entity.ConditionDetails,
            CaseSensitive: entity.CaseSensitive,
            FakerType: entity.FakerType,
            Category: entity.Category,
            Remark: entity.Remark,
            IsEnabled: entity.IsEnabled,
            SortOrder: entity.SortOrder,
            CreatedAt: entity.CreatedAt,
            ModifiedAt: entity.ModifiedAt);
    }
}
