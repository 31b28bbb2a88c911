/*
 * Deletes a header policy that belongs to an API specification. It finds the project, then the
 * specification inside that project, then the policy inside that specification, so an id from
 * another organization or project never matches. After saving, it clears the resolver's cache for
 * that specification.
 */
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteHeaderPolicy;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteHeaderPolicyCommandHandler : ICommandHandler<DeleteHeaderPolicyCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IHeaderPolicyResolver _resolver;

    public DeleteHeaderPolicyCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IHeaderPolicyResolver resolver)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _resolver = resolver;
    }

    public async Task Handle(DeleteHeaderPolicyCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Filtering on ProjectId as well as PublicId means a specification public id from another
        // project gives null here; only the internal Id is loaded.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);
        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Rows already flagged IsDeleted are skipped, so deleting the same policy twice throws
        // HEADER_POLICY_NOT_FOUND.
        var policy = await _dbContext.HeaderPolicies
            .FirstOrDefaultAsync(h => h.PublicId == request.HeaderPolicyPublicId && h.ApiSpecificationId == spec.Id && !h.IsDeleted, cancellationToken);
        if (policy == null)
            throw new NotFoundException("Header policy not found.", "HEADER_POLICY_NOT_FOUND");

        policy.Delete(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
        // This runs only after SaveChangesAsync succeeds, so if saving throws the cache is left as
        // it was.
        _resolver.InvalidateCache(spec.Id);
    }
}
