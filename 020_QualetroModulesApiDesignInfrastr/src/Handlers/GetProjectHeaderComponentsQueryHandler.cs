/*
 * Lists a project's non-deleted, project-level header components, ordered by name, as a DTO
 * holding the items and their count. The project's public id and organization are first resolved
 * to an internal id through the projects context. That id then filters a read-only query on the
 * API design context.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderComponents;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetProjectHeaderComponentsQueryHandler
    : IQueryHandler<GetProjectHeaderComponentsQuery, HeaderComponentListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetProjectHeaderComponentsQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<HeaderComponentListDto> Handle(
        GetProjectHeaderComponentsQuery request,
        CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Projecting to an anonymous type with AsNoTracking reads only the listed columns without
        // change tracking. The enum and byte array stay raw so their conversion runs in memory
        // after the query.
        var items = await _dbContext.HeaderComponents
            .AsNoTracking()
            .Where(h => h.ProjectId == projectId && h.OwnerLevel == HeaderComponentOwnerLevel.Project && !h.IsDeleted)
            .OrderBy(h => h.Name)
            .Select(h => new
            {
                h.PublicId,
                h.Name,
                h.Required,
                h.Description,
                h.SchemaType,
                h.CreatedAt,
                h.ModifiedAt,
                h.IsDeprecated,
                h.RowVersion
            })
            .ToListAsync(cancellationToken);

        // The schema type becomes its enum member name lowercased with invariant culture, the row
        // version bytes become Base64 text, and the count is the number of items returned.
        return new HeaderComponentListDto(
            items.Select(h => new HeaderComponentDto(
                h.PublicId,
                h.Name,
                h.Required,
                h.Description,
                h.SchemaType.ToString().ToLowerInvariant(),
                h.CreatedAt,
                h.ModifiedAt,
                h.IsDeprecated,
                Convert.ToBase64String(h.RowVersion))).ToList(),
            items.Count);
    }
}
