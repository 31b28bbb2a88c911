/*
 * Switches one header policy attached to an API specification on or off. Handle first resolves the
 * project's internal id from the public project id and organization id. It then confirms that the
 * specification belongs to that project and loads the matching non-deleted policy, throwing
 * NotFoundException at either step if nothing matches. Finally it updates the enabled flag and
 * modifier, saves, and clears the resolver's cached policies for that specification.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.ToggleHeaderPolicy;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handles toggling a header policy of an API specification on or off.
/// </summary>
public class ToggleHeaderPolicyCommandHandler : ICommandHandler<ToggleHeaderPolicyCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IHeaderPolicyResolver _resolver;

    public ToggleHeaderPolicyCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IHeaderPolicyResolver resolver)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _resolver = resolver;
    }

    public async Task Handle(ToggleHeaderPolicyCommand request, CancellationToken cancellationToken)
    {
        // The specification query below filters on this resolved id, so a specification that
        // belongs to another project is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var policy = await _dbContext.HeaderPolicies
            .FirstOrDefaultAsync(h =>
                h.PublicId == request.HeaderPolicyPublicId &&
                h.ApiSpecificationId == spec.Id &&
                !h.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Header policy not found.", "HEADER_POLICY_NOT_FOUND");

        // The policy was loaded without AsNoTracking, so the context tracks it and
        // SaveChangesAsync writes these changes.
        policy.SetEnabled(request.IsEnabled);
        policy.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The cache is cleared only after the save returns; if SaveChangesAsync throws, the cache
        // is left as it was.
        _resolver.InvalidateCache(spec.Id);
    }
}
