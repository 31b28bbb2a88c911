/*
 * Loads one project-level header policy, checked against its project and organization, and returns
 * it as a detail DTO. Handle first resolves the project's internal id through the projects
 * context, then reads the policy with its scopes and headers without change tracking. A second
 * query fetches all referenced header components at once, keyed by id, and the headers are joined
 * to them in memory, ordered by sort order. A policy that does not match or is soft-deleted raises
 * a not-found error.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderPolicyById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetProjectHeaderPolicyByIdQueryHandler : IQueryHandler<GetProjectHeaderPolicyByIdQuery, HeaderPolicyDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetProjectHeaderPolicyByIdQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<HeaderPolicyDetailDto> Handle(GetProjectHeaderPolicyByIdQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Matching on project id and on the Project level, not on public id alone, keeps a policy
        // from another project or another level from being returned; deleted rows count as absent.
        var policy = await _dbContext.HeaderPolicies
            .AsNoTracking()
            .Include(h => h.Scopes)
            .Include(h => h.Headers)
            .FirstOrDefaultAsync(h =>
                h.PublicId == request.HeaderPolicyPublicId &&
                h.ProjectId == projectId &&
                h.Level == HeaderPolicyLevel.Project &&
                !h.IsDeleted, cancellationToken);

        if (policy is null)
        {
            throw new NotFoundException("Header policy not found.", "HEADER_POLICY_NOT_FOUND");
        }

        // Gathering the ids first lets one query load every component, instead of one query per
        // header.
        var headerComponentIds = policy.Headers.Select(h => h.HeaderComponentId).ToList();
        var components = await _dbContext.HeaderComponents
            .AsNoTracking()
            .Where(h => headerComponentIds.Contains(h.Id))
            .Select(h => new { h.Id, h.PublicId, h.Name })
            .ToDictionaryAsync(h => h.Id, cancellationToken);

        // The scope type enum member name is lowercased for the DTO.
        var scopes = policy.Scopes.Select(s => new HeaderPolicyScopeDto(
            s.PublicId,
            s.ScopeType.ToString().ToLowerInvariant(),
            s.StatusCodeRange,
            s.ExactStatusCode)).ToList();

        var headers = policy.Headers
            .OrderBy(h => h.SortOrder)
            .Select(h =>
            {
                // When no component is found for a header, the header still appears, with an empty
                // Guid and the name "Unknown".
                components.TryGetValue(h.HeaderComponentId, out var component);
                return new HeaderPolicyHeaderDto(
                    h.PublicId,
                    component?.PublicId ?? Guid.Empty,
                    component?.Name ?? "Unknown",
                    h.SortOrder);
            })
            .ToList();

        // The row version bytes go out as base64 text.
        return new HeaderPolicyDetailDto(
            policy.PublicId,
            policy.Name,
            policy.Description,
            policy.Priority,
            policy.IsEnabled,
            scopes,
            headers,
            policy.CreatedAt,
            policy.ModifiedAt,
            Convert.ToBase64String(policy.RowVersion));
    }
}
