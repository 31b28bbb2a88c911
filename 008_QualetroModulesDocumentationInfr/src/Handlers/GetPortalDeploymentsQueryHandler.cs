/*
 * Answers a query for a documentation's portal deployments using two database contexts. It first
 * turns the project's public id into its internal id, then finds a non-deleted documentation with
 * the given public id in that project, and only then reads that documentation's deployments as
 * flat DTOs.
 */
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetPortalDeployments;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers
{
    public class GetPortalDeploymentsQueryHandler : IQueryHandler<GetPortalDeploymentsQuery, List<PortalDeploymentDto>>
    {
        private readonly DocumentationDbContext _dbContext;
        private readonly ProjectsDbContext _projectsDbContext;

        public GetPortalDeploymentsQueryHandler(DocumentationDbContext dbContext, ProjectsDbContext projectsDbContext)
        {
            _dbContext = dbContext;
            _projectsDbContext = projectsDbContext;
        }

        public async Task<List<PortalDeploymentDto>> Handle(GetPortalDeploymentsQuery request, CancellationToken cancellationToken)
        {
            var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

            // Matching on the project id too means a documentation public id from another project
            // throws not-found; only the key is selected, since nothing else is used.
            var documentation = await _dbContext.Documentations
                .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
                .Select(d => new { d.Id })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

            // Gives an empty list when nothing was deployed; versions 1, 2 and 3 come back as 3,
            // 2, 1.
            return await _dbContext.PortalDeployments
                .AsNoTracking()
                .Where(d => d.DocumentationId == documentation.Id)
                .Include(d => d.DocVersion)
                .OrderByDescending(d => d.VersionNumber)
                .Select(d => new PortalDeploymentDto(
                    d.DocVersion.PublicId, d.VersionNumber, d.IsDefault, d.CreatedAt, d.PageCount, d.FileSizeBytes))
                .ToListAsync(cancellationToken);
        }
    }
}
