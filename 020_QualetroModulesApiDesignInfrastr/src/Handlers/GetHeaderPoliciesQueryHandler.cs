/*
 * Lists the header policies of one API specification, found by its public id inside a project of
 * an organization. The project's internal id is resolved first, then the specification is looked
 * up within that project, and only then are its policies read. Each query is read-only and
 * untracked. Policies come back sorted by priority, with their scope and header counts and a text
 * form of their row version.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderPolicies;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetHeaderPoliciesQueryHandler : IQueryHandler<GetHeaderPoliciesQuery, HeaderPolicyListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetHeaderPoliciesQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<HeaderPolicyListDto> Handle(
        GetHeaderPoliciesQuery request,
        CancellationToken cancellationToken)
    {
        // Everything below is keyed on this internal project id, so specifications are only
        // searched inside this project.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Filtering on ProjectId as well as PublicId means a specification that belongs to another
        // project is reported as not found.
        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);
        if (spec == null) throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Soft-deleted policies are left out. Lower Priority values come first, and the two counts
        // are worked out by the database instead of loading the collections.
        var policies = await _dbContext.HeaderPolicies.AsNoTracking()
            .Where(h => h.ApiSpecificationId == (long?)spec.Id && !h.IsDeleted)
            .OrderBy(h => h.Priority)
            .Select(h => new
            {
                h.PublicId,
                h.Name,
                h.Description,
                h.Priority,
                h.IsEnabled,
                ScopeCount = h.Scopes.Count,
                HeaderCount = h.Headers.Count,
                h.CreatedAt,
                h.ModifiedAt,
                h.RowVersion
            })
            .ToListAsync(cancellationToken);

        // The row version bytes become Base64 here, in memory, after the query has run; 8 bytes
        // give a 12-character string.
        var dtos = policies.Select(h => new HeaderPolicyDto(
            h.PublicId,
            h.Name,
            h.Description,
            h.Priority,
            h.IsEnabled,
            h.ScopeCount,
            h.HeaderCount,
            h.CreatedAt,
            h.ModifiedAt,
            Convert.ToBase64String(h.RowVersion))).ToList();

        // The total is the number of policies returned, since nothing is paged.
        return new HeaderPolicyListDto(dtos, dtos.Count);
    }
}
