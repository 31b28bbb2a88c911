/*
 * Deletes a project-level header policy and then clears the header policy resolver's cache for
 * that project, without publishing any event. The lookup matches the public id, the project id,
 * the Project level and not-deleted. A policy at another level, or one already deleted, therefore
 * yields HEADER_POLICY_NOT_FOUND.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteProjectHeaderPolicy;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

using Qualetro.Modules.ApiDesign.Application.Commands.CreateProjectHeaderPolicy;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateProjectHeaderPolicy;

public class DeleteProjectHeaderPolicyCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IHeaderPolicyResolver resolver) : ICommandHandler<DeleteProjectHeaderPolicyCommand>
{
    public async Task Handle(DeleteProjectHeaderPolicyCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        var policy = await dbContext.HeaderPolicies
            .FirstOrDefaultAsync(h => h.PublicId == request.HeaderPolicyPublicId
                && h.ProjectId == projectId
                && h.Level == HeaderPolicyLevel.Project
                && !h.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Header policy not found.", "HEADER_POLICY_NOT_FOUND");

        policy.Delete(request.DeleterUserId);
        await dbContext.SaveChangesAsync(cancellationToken);
        // Invalidation uses the internal project id rather than the public one. It comes after the
        // save, so a failed save leaves the cache untouched.
        resolver.InvalidateCacheForProject(projectId);
    }
}
