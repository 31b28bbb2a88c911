/*
 * Returns the detail of one header component owned at project level, after resolving the project's
 * internal id from its public id and organization. The query matches on public id, project, owner
 * level and not being soft-deleted, and projects only the columns the response needs. If no row
 * matches, it throws a NotFoundException with a fixed error code. Otherwise it maps the row into
 * the detail DTO, turning the schema type into lowercase text and the row version bytes into
 * Base64.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderComponentById;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetProjectHeaderComponentByIdQueryHandler : IQueryHandler<GetProjectHeaderComponentByIdQuery, HeaderComponentDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetProjectHeaderComponentByIdQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<HeaderComponentDetailDto> Handle(
        GetProjectHeaderComponentByIdQuery request,
        CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // Because the project id and owner level are part of the filter, a known public id from
        // another project, one at another owner level, or a deleted one all end in the same
        // not-found result.
        var entity = await _dbContext.HeaderComponents.AsNoTracking()
            .Where(h =>
                h.PublicId == request.HeaderComponentPublicId
                && h.ProjectId == projectId
                && h.OwnerLevel == HeaderComponentOwnerLevel.Project
                && !h.IsDeleted)
            .Select(h => new
            {
                h.PublicId,
                h.Name,
                h.Required,
                h.Description,
                h.SchemaType,
                h.SchemaFormat,
                h.Example,
                h.DefaultValue,
                h.IsDeprecated,
                h.CreatedAt,
                h.ModifiedAt,
                h.RowVersion
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (entity is null)
        {
            // The second argument is a stable machine-readable code that goes with the message.
            throw new NotFoundException("Header component not found.", "HEADER_COMPONENT_NOT_FOUND");
        }

        // SchemaType is sent as its enum name in lowercase, and RowVersion is sent as Base64 text
        // instead of raw bytes.
        return new HeaderComponentDetailDto(
            entity.PublicId,
            entity.Name,
            entity.Required,
            entity.Description,
            entity.SchemaType.ToString().ToLowerInvariant(),
            entity.SchemaFormat,
            null,
            null,
            entity.Example,
            entity.DefaultValue,
            entity.IsDeprecated,
            entity.CreatedAt,
            entity.ModifiedAt,
            Convert.ToBase64String(entity.RowVersion));
    }
}
