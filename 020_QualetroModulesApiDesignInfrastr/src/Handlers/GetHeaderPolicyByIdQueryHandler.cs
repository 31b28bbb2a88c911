/*
 * Loads one header policy's details as a DTO, checking that it sits within the given project and
 * API specification. The project's public id is resolved to an internal id through the projects
 * context. The specification is then looked up within that project, and the policy within that
 * specification, with its scopes and headers. A missing specification or policy raises
 * NotFoundException with its own code. Every read is no-tracking.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderPolicyById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetHeaderPolicyByIdQueryHandler : IQueryHandler<GetHeaderPolicyByIdQuery, HeaderPolicyDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetHeaderPolicyByIdQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<HeaderPolicyDetailDto> Handle(GetHeaderPolicyByIdQuery request, CancellationToken cancellationToken)
    {
        // Resolving the project first scopes the specification lookup, so a specification from
        // another project counts as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Only the internal Id is projected, since it is needed just to filter policies.
        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Soft-deleted policies are treated as absent, and the ApiSpecificationId filter stops a
        // policy of another specification from matching.
        var entity = await _dbContext.HeaderPolicies.AsNoTracking()
            .Include(h => h.Scopes)
            .Include(h => h.Headers).ThenInclude(h => h.HeaderComponent)
            .FirstOrDefaultAsync(
                h => h.PublicId == request.HeaderPolicyPublicId
                     && h.ApiSpecificationId == spec.Id
                     && !h.IsDeleted,
                cancellationToken);

        if (entity is null)
            throw new NotFoundException("Header policy not found.", "HEADER_POLICY_NOT_FOUND");

        // Scope types are sent as their enum names in lower case, and scopes keep their loaded
        // order.
        var scopes = entity.Scopes.Select(s => new HeaderPolicyScopeDto(
            s.PublicId,
            s.ScopeType.ToString().ToLowerInvariant(),
            s.StatusCodeRange,
            s.ExactStatusCode)).ToList();

        // Headers are ordered by SortOrder before mapping.
        var headers = entity.Headers.OrderBy(h => h.SortOrder)
            .Select(h => new HeaderPolicyHeaderDto(
                h.PublicId,
                h.HeaderComponent.PublicId,
                h.HeaderComponent.Name,
                h.SortOrder))
            .ToList();

        // RowVersion bytes are returned as Base64 text.
        return new HeaderPolicyDetailDto(
            entity.PublicId,
            entity.Name,
            entity.Description,
            entity.Priority,
            entity.IsEnabled,
            scopes,
            headers,
            entity.CreatedAt,
            entity.ModifiedAt,
            Convert.ToBase64String(entity.RowVersion));
    }
}
