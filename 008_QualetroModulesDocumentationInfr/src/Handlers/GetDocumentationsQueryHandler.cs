/*
 * Lists every non-deleted documentation record of one project in one organization, each with its
 * non-deleted versions, newest version number first. The project's public id is first turned into
 * an internal id through the projects context. A single read-only query against the documentation
 * context then shapes the rows straight into DTOs, so no entities are loaded.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetDocumentations;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetDocumentationsQueryHandler : IQueryHandler<GetDocumentationsQuery, GetDocumentationsResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetDocumentationsQueryHandler(DocumentationDbContext dbContext, ProjectsDbContext projectsDbContext) =>
        (_dbContext, _projectsDbContext) = (dbContext, projectsDbContext);

    public async Task<GetDocumentationsResult> Handle(GetDocumentationsQuery request, CancellationToken cancellationToken)
    {
        // This runs first because documentation rows store the internal project id, not the public
        // one.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Filtering on the organization as well as the project means a project id held by another
        // organization's rows returns nothing.
        var documentations = await _dbContext.Documentations
            .AsNoTracking()
            .Where(d => d.ProjectId == projectId && d.OrganizationId == request.OrganizationId && !d.IsDeleted)
            .Select(d => new DocumentationDto(
                d.PublicId,
                d.CustomDomain,
                d.CustomDomainVerified,
                new BrandingDto(d.LogoUrl, d.PrimaryColor, d.AccentColor, d.FaviconUrl, d.FooterText),
                d.VersioningScheme,
                d.RequireApproval,
                d.PortalEnabled,
                d.Versions.Where(v => !v.IsDeleted).OrderByDescending(v => v.VersionNumber).Select(v => new DocVersionDto(
                    v.PublicId,
                    v.VersionNumber,
                    v.Status,
                    v.Visibility,
                    v.PublishedAt,
                    v.CreatedAt,
                    Convert.ToBase64String(v.RowVersion))).ToList(),
                Convert.ToBase64String(d.RowVersion)))
            .ToListAsync(cancellationToken);

        // When nothing matches, the result wraps an empty list rather than null.
        return new GetDocumentationsResult(documentations);
    }
}
