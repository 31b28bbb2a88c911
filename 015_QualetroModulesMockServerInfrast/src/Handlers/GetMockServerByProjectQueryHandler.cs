/*
 * Builds the detail view of a project's mock server. It resolves the project's internal id through
 * the projects database, loads the matching mock server in the same organization and counts its
 * rules. It then maps these, along with the organization's defaults and the request's base URL,
 * into a DTO. It returns null when either the project or the server is not found.
 */
using Qualetro.Modules.MockServer.Application.Queries.GetMockServerByProject;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Shared.CQRS;

using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers
{
    public class GetMockServerByProjectQueryHandler : IQueryHandler<GetMockServerByProjectQuery, MockServerDetailDto>
    {
        private readonly MockServerDbContext _dbContext;
        private readonly ProjectsDbContext _projectsDbContext;

        public GetMockServerByProjectQueryHandler(MockServerDbContext dbContext, ProjectsDbContext projectsDbContext)
        {
            _dbContext = dbContext;
            _projectsDbContext = projectsDbContext;
        }

        public async Task<MockServerDetailDto?> Handle(GetMockServerByProjectQuery request, CancellationToken cancellationToken)
        {
            var projectId = await _projectsDbContext.TryResolveProjectIdAsync(
                request.ProjectPublicId,
                request.OrganizationId,
                cancellationToken);
            if (!projectId.HasValue)
                return null;

            // Filtering on OrganizationId here too excludes a server from another organization,
            // even if it carries the same project id.
            var mockServer = await _dbContext.MockServers
                .AsNoTracking()
                .FirstOrDefaultAsync(m => m.ProjectId == projectId.Value && m.OrganizationId == request.OrganizationId, cancellationToken);

            if (mockServer == null)
                return null;

            // Counts rules with a separate query, keyed on the server's internal id.
            var ruleCount = await _dbContext.MockRules.CountAsync(r => r.MockServerId == mockServer.Id, cancellationToken);

            // An organization with no stored defaults row gets defaults built by CreateDefault
            // instead.
            var org = await _dbContext.OrgMockServerDefaults
                .AsNoTracking()
                .FirstOrDefaultAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken)
                ?? OrgMockServerDefaults.CreateDefault(request.OrganizationId);

            return MockServerDtoMapper.ToDetailDto(mockServer, org, request.BaseUrl, ruleCount);
        }
    }
}
