using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.UpdateAlertPolicy;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Replaces an alert policy's name, description, enabled flag and whole rule set. Existing rules
/// are kept (same id, same enabled flag) when a rule of their type is still sent; the rest are
/// removed and new types are added.
/// </summary>
public class UpdateAlertPolicyCommandHandler : ICommandHandler<UpdateAlertPolicyCommand, AlertPolicyDto>
{
    private readonly MonitoringDbContext _dbContext;

    public UpdateAlertPolicyCommandHandler(MonitoringDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<AlertPolicyDto> Handle(UpdateAlertPolicyCommand request, CancellationToken cancellationToken)
    {
        var policy = await _dbContext.AlertPolicies
            .Include(p => p.Rules)
            .FirstOrDefaultAsync(p => p.PublicId == request.PolicyPublicId
                && p.OrganizationId == request.OrganizationId
                && !p.IsDeleted, cancellationToken);

        // A policy from another organization or one already deleted is reported as not found.
        if (policy == null)
            throw new NotFoundException("Alert policy not found.", "ALERT_POLICY_NOT_FOUND");

        if (request.Rules == null || request.Rules.Count == 0)
            throw new ValidationException("An alert policy needs at least one rule.", "RULES_REQUIRED");

        // All rules are parsed and checked first, so a bad rule leaves the policy untouched.
        var parsed = request.Rules
            .Select(r => (Item: r, Type: AlertConditionValidator.ParseAndValidate(r.AlertType, r.ConditionJson)))
            .ToList();

        policy.Update(request.Name, request.Description, request.IsEnabled);
        policy.SetModified(request.ModifierUserId);

        var unmatched = policy.Rules.ToList();
        foreach (var (item, type) in parsed)
        {
            var existing = unmatched.FirstOrDefault(r => r.AlertType == type);
            if (existing != null)
            {
                unmatched.Remove(existing);
                existing.Update(item.ConditionJson, item.CooldownMinutes, item.NotificationChannelsJson, existing.IsEnabled);
                existing.SetModified(request.ModifierUserId);
                continue;
            }

            var rule = AlertPolicyRule.Create(policy.Id, type, item.ConditionJson, item.CooldownMinutes, item.NotificationChannelsJson);
            rule.SetCreated(request.ModifierUserId);
            policy.AddRule(rule);
        }

        // Rules no longer sent are removed; the required relationship deletes the orphaned rows.
        foreach (var stale in unmatched)
            policy.RemoveRule(stale);

        await _dbContext.SaveChangesAsync(cancellationToken);

        var assignmentCount = await _dbContext.AlertPolicyAssignments
            .CountAsync(a => a.AlertPolicyId == policy.Id && !a.IsDeleted, cancellationToken);

        return policy.ToDto(assignmentCount);
    }
}
