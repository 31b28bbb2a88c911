using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.CreateAlertPolicy;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Creates a non-default alert policy in a project of the caller's organization, with its rules.
/// A new policy has no assignments yet.
/// </summary>
public class CreateAlertPolicyCommandHandler : ICommandHandler<CreateAlertPolicyCommand, AlertPolicyDto>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public CreateAlertPolicyCommandHandler(MonitoringDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<AlertPolicyDto> Handle(CreateAlertPolicyCommand request, CancellationToken cancellationToken)
    {
        if (request.Rules == null || request.Rules.Count == 0)
            throw new ValidationException("An alert policy needs at least one rule.", "RULES_REQUIRED");

        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var policy = AlertPolicy.Create(request.OrganizationId, projectId, request.Name, request.Description);
        policy.SetCreated(request.CreatorUserId);

        foreach (var item in request.Rules)
        {
            // Every rule is checked before the save, so one bad rule stores nothing.
            var alertType = AlertConditionValidator.ParseAndValidate(item.AlertType, item.ConditionJson);
            var rule = AlertPolicyRule.Create(0, alertType, item.ConditionJson, item.CooldownMinutes, item.NotificationChannelsJson);
            rule.SetCreated(request.CreatorUserId);
            policy.AddRule(rule);
        }

        // The policy and its rules go out in one save; the rules take the policy id from the
        // relationship.
        _dbContext.AlertPolicies.Add(policy);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return policy.ToDto(0);
    }
}
