/*
 * Switches one project-level header policy on or off. Handle first resolves the project's internal
 * id from its public id and the organization id, which confines the policy search to that
 * organization's project. It then loads the non-deleted policy with the Project level, or throws
 * NotFoundException. Finally it updates the enabled flag and modifier, saves, and clears the
 * resolver's cache for that project.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.ToggleProjectHeaderPolicy;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles toggling a project-level header policy on or off.
/// </summary>
public class ToggleProjectHeaderPolicyCommandHandler : ICommandHandler<ToggleProjectHeaderPolicyCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IHeaderPolicyResolver _resolver;

    public ToggleProjectHeaderPolicyCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IHeaderPolicyResolver resolver)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _resolver = resolver;
    }

    public async Task Handle(ToggleProjectHeaderPolicyCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // ProjectId and the Project level must both match, so a policy from another project or of
        // another level yields NotFoundException.
        var policy = await _dbContext.HeaderPolicies
            .FirstOrDefaultAsync(h =>
                h.PublicId == request.HeaderPolicyPublicId &&
                h.ProjectId == projectId &&
                h.Level == HeaderPolicyLevel.Project &&
                !h.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Header policy not found.", "HEADER_POLICY_NOT_FOUND");

        // The policy is a tracked entity, so these changes are persisted by the SaveChangesAsync
        // call below.
        policy.SetEnabled(request.IsEnabled);
        policy.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The cache is keyed by the internal projectId resolved above, not the public id, and is
        // cleared only after the save returns.
        _resolver.InvalidateCacheForProject(projectId);
    }
}
