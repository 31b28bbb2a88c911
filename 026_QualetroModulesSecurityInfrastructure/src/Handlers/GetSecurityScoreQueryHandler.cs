using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Queries.GetSecurityScore;
using Qualetro.Modules.Security.Domain.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>The project's live score and its open findings by severity.</summary>
public sealed class GetSecurityScoreQueryHandler(ProjectsDbContext projectsDbContext, ISecurityScoreService scoreService)
    : IQueryHandler<GetSecurityScoreQuery, SecurityScoreResult>
{
    public async Task<SecurityScoreResult> Handle(GetSecurityScoreQuery request, CancellationToken cancellationToken)
    {
        // Only the project resolved for the request's organization is scored. The service works
        // from its internal id.
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        return await scoreService.CalculateAsync(projectId, cancellationToken);
    }
}
