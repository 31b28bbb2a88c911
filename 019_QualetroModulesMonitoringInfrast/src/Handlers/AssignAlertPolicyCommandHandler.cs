/*
 * Attaches an alert policy to one target (an environment, an API specification or a monitor) after
 * checking that both the policy and the target belong to the requesting organization. The scope
 * string picks the branch. Each branch resolves its target from a different source: the projects
 * database, the API design module or the monitoring database. It then builds the assignment
 * through the matching factory. Only the new assignment is written, since the policy and targets
 * are read without tracking. The reply echoes the public IDs and names collected along the way.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Monitoring.Application.Commands.AssignAlertPolicy;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class AssignAlertPolicyCommandHandler : ICommandHandler<AssignAlertPolicyCommand, AlertPolicyAssignmentDto>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public AssignAlertPolicyCommandHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<AlertPolicyAssignmentDto> Handle(AssignAlertPolicyCommand request, CancellationToken cancellationToken)
    {
        // Soft-deleted policies are excluded, so a deleted policy reports not found in the same
        // way as one from another organization.
        var policy = await _dbContext.AlertPolicies.AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == request.PolicyPublicId
                && p.OrganizationId == request.OrganizationId
                && !p.IsDeleted, cancellationToken);

        if (policy == null)
            throw new NotFoundException("Alert policy not found.", "ALERT_POLICY_NOT_FOUND");

        // Only the fields for the chosen scope get set; the others stay null in the returned DTO.
        Guid? monitorPublicId = null;
        Guid? envPublicId = null;
        string? envName = null;
        Guid? specPublicId = null;
        string? specName = null;

        AlertPolicyAssignment assignment;

        // Scope matching is case-insensitive through ToLowerInvariant, so "apiSpec" and "APISPEC"
        // both reach the "apispec" case.
        switch (request.Scope.ToLowerInvariant())
        {
            case "environment":
                if (request.EnvironmentId == null)
                    throw new ValidationException("EnvironmentId is required for environment scope.", "ENVIRONMENT_ID_REQUIRED");

                // The environment is matched through its project: the join keeps only projects in
                // the requesting organization, so an environment under another organization's
                // project finds no row and reports not found.
                var env = await _projectsDbContext.Environments.AsNoTracking()
                    .Join(_projectsDbContext.Projects.AsNoTracking().Where(p => p.OrganizationId == request.OrganizationId),
                        e => e.ProjectId,
                        p => p.Id,
                        (e, p) => e)
                    .FirstOrDefaultAsync(e => e.PublicId == request.EnvironmentId.Value, cancellationToken);

                if (env == null)
                    throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

                assignment = AlertPolicyAssignment.CreateForEnvironment(request.OrganizationId, policy.Id, env.Id);
                envPublicId = env.PublicId;
                envName = env.Name;
                break;

            case "apispec":
                if (request.ApiSpecId == null)
                    throw new ValidationException("ApiSpecId is required for apiSpec scope.", "API_SPEC_ID_REQUIRED");

                // Organization scoping for specs is left to the API design module, and a null
                // reply is reported as not found.
                var spec = await _apiDesignModule.GetSpecInOrgAsync(request.ApiSpecId.Value, request.OrganizationId, cancellationToken);
                if (spec == null)
                    throw new NotFoundException("API specification not found.", "API_SPEC_NOT_FOUND");

                assignment = AlertPolicyAssignment.CreateForApiSpec(request.OrganizationId, policy.Id, spec.Id);
                // The public ID is taken from the request, while the returned spec supplies the
                // internal Id and the Name.
                specPublicId = request.ApiSpecId;
                specName = spec.Name;
                break;

            case "monitor":
                if (request.MonitorId == null)
                    throw new ValidationException("MonitorId is required for monitor scope.", "MONITOR_ID_REQUIRED");

                // As with policies, soft-deleted monitors are excluded.
                var monitor = await _dbContext.Monitors.AsNoTracking()
                    .FirstOrDefaultAsync(m => m.PublicId == request.MonitorId.Value
                        && m.OrganizationId == request.OrganizationId
                        && !m.IsDeleted, cancellationToken);

                if (monitor == null)
                    throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

                assignment = AlertPolicyAssignment.CreateForMonitor(request.OrganizationId, policy.Id, monitor.Id);
                monitorPublicId = monitor.PublicId;
                break;

            default:
                throw new ValidationException(
                    $"Invalid scope '{request.Scope}'. Use 'environment', 'apiSpec', or 'monitor'.",
                    "INVALID_SCOPE");
        }

        // Audit fields are set before Add, so they are part of the insert performed by
        // SaveChangesAsync.
        assignment.SetCreated(request.CreatorUserId);
        _dbContext.AlertPolicyAssignments.Add(assignment);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The scope enum name is camelCased for the reply; for example, a member named Environment
        // becomes "environment".
        var scopeJson = System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(assignment.Scope.ToString());
        return new AlertPolicyAssignmentDto(
            assignment.PublicId,
            policy.PublicId,
            policy.Name,
            scopeJson,
            monitorPublicId,
            envPublicId,
            envName,
            specPublicId,
            specName,
            assignment.CreatedAt);
    }
}
