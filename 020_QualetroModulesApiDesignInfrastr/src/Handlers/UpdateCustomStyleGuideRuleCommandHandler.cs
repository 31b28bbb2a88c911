/*
 * Applies a partial update to an organization's custom style guide rule. The handler loads the
 * rule by public id within the caller's organization and parses each supplied text value into its
 * enum. It then checks that the condition field fits the target the rule will have after the
 * update. Command fields left null are passed to the rule's Update as null. The modifier is then
 * recorded, changes are saved, and the rule is mapped with the create handler's mapper.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateCustomStyleGuideRule;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateCustomStyleGuideRuleCommandHandler : ICommandHandler<UpdateCustomStyleGuideRuleCommand, CustomStyleGuideRuleDto>
{
    private readonly ApiDesignDbContext _dbContext;

    /// <summary>
    /// Allowed condition fields per target, all lowercase. Incoming fields are lowered before
    /// lookup, so matching ignores case, and a target missing from this map rejects every condition
    /// field.
    /// </summary>
    private static readonly Dictionary<RuleTarget, HashSet<string>> ValidFieldsByTarget = new()
    {
        [RuleTarget.Endpoint] = new() { "path", "summary", "description", "operationid", "method" },
        [RuleTarget.Schema] = new() { "name", "description", "properties" },
        [RuleTarget.Specification] = new() { "name", "version", "description", "serverurl", "contactemail", "licenseidentifier" },
    };

    public UpdateCustomStyleGuideRuleCommandHandler(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<CustomStyleGuideRuleDto> Handle(UpdateCustomStyleGuideRuleCommand request, CancellationToken cancellationToken)
    {
        // Filtering on OrganizationId as well as PublicId makes a rule owned by another
        // organization report not found instead of being changed.
        var rule = await _dbContext.OrgCustomStyleGuideRules
            .FirstOrDefaultAsync(r => r.PublicId == request.PublicId && r.OrganizationId == request.OrganizationId, cancellationToken)
            ?? throw new NotFoundException("Custom style guide rule not found.", "CUSTOM_RULE_NOT_FOUND");

        RuleCategory? category = null;
        if (request.Category != null)
        {
            if (!Enum.TryParse<RuleCategory>(request.Category, ignoreCase: true, out var parsed))
                throw new ValidationException($"Invalid category '{request.Category}'.", "INVALID_CATEGORY");
            category = parsed;
        }

        RuleSeverity? severity = null;
        if (request.Severity != null)
        {
            if (!Enum.TryParse<RuleSeverity>(request.Severity, ignoreCase: true, out var parsed))
                throw new ValidationException($"Invalid severity '{request.Severity}'.", "INVALID_SEVERITY");
            severity = parsed;
        }

        RuleTarget? target = null;
        if (request.Target != null)
        {
            // Enum.TryParse also accepts numeric strings, so this check limits the target to the
            // three members that have field sets here.
            if (!Enum.TryParse<RuleTarget>(request.Target, ignoreCase: true, out var parsed) || (parsed != RuleTarget.Endpoint && parsed != RuleTarget.Schema && parsed != RuleTarget.Specification))
                throw new ValidationException($"Invalid target '{request.Target}'.", "INVALID_TARGET");
            target = parsed;
        }

        ConditionType? conditionType = null;
        if (request.ConditionType != null)
        {
            if (!Enum.TryParse<ConditionType>(request.ConditionType, ignoreCase: true, out var parsed))
                throw new ValidationException($"Invalid condition type '{request.ConditionType}'.", "INVALID_CONDITION_TYPE");
            conditionType = parsed;
        }

        // Remains null when the command gives no field; a supplied field is stored in lowercase.
        string? conditionField = null;
        if (request.ConditionField != null)
        {
            conditionField = request.ConditionField.ToLowerInvariant();
            // A field is checked against the new target when one is sent, otherwise against the
            // stored one. For example, "Path" sent without a target for a Schema rule becomes
            // "path", which is not in the Schema set, so the update is refused.
            var effectiveTarget = target ?? rule.Target;
            if (!ValidFieldsByTarget.TryGetValue(effectiveTarget, out var validFields) || !validFields.Contains(conditionField))
                throw new ValidationException($"Invalid condition field '{request.ConditionField}' for target '{effectiveTarget}'.", "INVALID_CONDITION_FIELD");
        }
        else if (target != null && rule.ConditionField != null
            && (!ValidFieldsByTarget.TryGetValue(target.Value, out var newTargetFields) || !newTargetFields.Contains(rule.ConditionField.ToLowerInvariant())))
        {
            // A target-only change must still suit the stored condition field.
            throw new ValidationException($"Invalid condition field '{rule.ConditionField}' for target '{target.Value}'.", "INVALID_CONDITION_FIELD");
        }

        rule.Update(
            name: request.Name?.Trim(),
            description: request.Description?.Trim(),
            category: category,
            severity: severity,
            target: target,
            conditionType: conditionType,
            conditionField: conditionField,
            conditionValue: request.ConditionValue,
            isEnabled: request.IsEnabled);

        // Setting the modifier before SaveChangesAsync lets one save persist both the edits and
        // the modification stamp.
        rule.SetModified(request.ModifierUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The DTO is built from the tracked entity after saving, so it reflects the values just
        // written.
        return CreateCustomStyleGuideRuleCommandHandler.MapToDto(rule);
    }
}
