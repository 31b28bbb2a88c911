/*
 * Validates and stores an organization-wide custom style guide rule, then returns it as a DTO.
 * Handle checks the inputs in a fixed order and stops at the first failure, throwing a
 * ValidationException with its own error code. Category, severity, target and condition type are
 * parsed as enum names without regard to case. The condition field must belong to the lower-case
 * list for the chosen target, and a condition value is required unless the condition type is
 * Exists. MapToDto turns the saved rule back into a DTO, writing every enum as its lower-case
 * name.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateCustomStyleGuideRule;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateCustomStyleGuideRuleCommandHandler : ICommandHandler<CreateCustomStyleGuideRuleCommand, CustomStyleGuideRuleDto>
{
    private readonly ApiDesignDbContext _dbContext;

    /// <summary>
    /// Entries are lower case and the sets use the default case-sensitive comparer, which is why
    /// the requested field is lowered before lookup; Parameter and Response have no entry.
    /// </summary>
    private static readonly Dictionary<RuleTarget, HashSet<string>> ValidFieldsByTarget = new()
    {
        [RuleTarget.Endpoint] = ["path", "summary", "description", "operationid", "method"],
        [RuleTarget.Schema] = ["name", "description", "properties"],
        [RuleTarget.Specification] = ["name", "version", "description", "serverurl", "contactemail", "licenseidentifier"]
    };

    public CreateCustomStyleGuideRuleCommandHandler(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<CustomStyleGuideRuleDto> Handle(CreateCustomStyleGuideRuleCommand request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ValidationException("Name is required.", "NAME_REQUIRED");
        }

        // Enum.TryParse also accepts numeric text, so a digit string parses here as well as a
        // listed name.
        if (!Enum.TryParse<RuleCategory>(request.Category, ignoreCase: true, out var category))
        {
            throw new ValidationException($"Invalid category '{request.Category}'. Valid values: naming, completeness, bestPractice, security, structural.", "INVALID_CATEGORY");
        }

        // Severity is optional, and when it is null the rule is created as Warning.
        var severity = RuleSeverity.Warning;
        if (request.Severity is not null && !Enum.TryParse<RuleSeverity>(request.Severity, ignoreCase: true, out severity))
        {
            throw new ValidationException($"Invalid severity '{request.Severity}'. Valid values: off, info, warning, error.", "INVALID_SEVERITY");
        }

        // Parameter and Response parse as enum names but are refused as targets for custom
        // rules.
        if (!Enum.TryParse<RuleTarget>(request.Target, ignoreCase: true, out var target) || target is RuleTarget.Parameter or RuleTarget.Response)
        {
            throw new ValidationException($"Invalid target '{request.Target}'. Valid values: specification, endpoint, schema.", "INVALID_TARGET");
        }

        if (!Enum.TryParse<ConditionType>(request.ConditionType, ignoreCase: true, out var conditionType))
        {
            throw new ValidationException($"Invalid condition type '{request.ConditionType}'. Valid values: regex, contains, equals, exists.", "INVALID_CONDITION_TYPE");
        }

        // Lowering first turns "OperationId" into "operationid", which matches the Endpoint set.
        var normalizedField = request.ConditionField?.ToLowerInvariant() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(request.ConditionField)
            || !ValidFieldsByTarget.TryGetValue(target, out var validFields)
            || !validFields.Contains(normalizedField))
        {
            // For a target without an entry, the message lists "none".
            var validList = ValidFieldsByTarget.TryGetValue(target, out var vf) ? string.Join(", ", vf) : "none";
            throw new ValidationException($"Invalid condition field '{request.ConditionField}' for target '{target}'. Valid fields: {validList}.", "INVALID_CONDITION_FIELD");
        }

        // Exists is the only condition type allowed without a value; for Regex, Contains or
        // Equals, a blank or whitespace value is rejected.
        if (conditionType != ConditionType.Exists && string.IsNullOrWhiteSpace(request.ConditionValue))
        {
            throw new ValidationException($"Condition value is required for condition type '{conditionType}'.", "CONDITION_VALUE_REQUIRED");
        }

        // Name and description are trimmed but the condition value is stored as given, and for
        // Exists any supplied value is dropped to null.
        var rule = OrgCustomStyleGuideRule.Create(
            request.OrganizationId,
            request.Name.Trim(),
            request.Description?.Trim(),
            category,
            severity,
            target,
            conditionType,
            normalizedField,
            conditionType == ConditionType.Exists ? null : request.ConditionValue);

        rule.SetCreated(request.CreatorUserId);
        _dbContext.OrgCustomStyleGuideRules.Add(rule);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return MapToDto(rule);
    }

    /// <summary>
    /// Enum names are lowered for output, so a category parsed from "bestPractice" comes back as
    /// "bestpractice"; because parsing ignores case, that output is accepted again as input.
    /// </summary>
    internal static CustomStyleGuideRuleDto MapToDto(OrgCustomStyleGuideRule rule) => new(
        Id: rule.PublicId,
        RuleId: rule.RuleId,
        Name: rule.Name,
        Description: rule.Description,
        Category: rule.Category.ToString().ToLowerInvariant(),
        Severity: rule.Severity.ToString().ToLowerInvariant(),
        Target: rule.Target.ToString().ToLowerInvariant(),
        ConditionType: rule.ConditionType.ToString().ToLowerInvariant(),
        ConditionField: rule.ConditionField,
        ConditionValue: rule.ConditionValue,
        IsEnabled: rule.IsEnabled,
        CreatedAt: rule.CreatedAt,
        ModifiedAt: rule.ModifiedAt);
}
