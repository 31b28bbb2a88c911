using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetProjectHealthScore;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>The open findings about the project's specs and the score they leave it.</summary>
public class GetProjectHealthScoreQueryHandler(ServiceCatalogDbContext dbContext, ServiceCatalogModule module, IBillingModule billing)
    : IQueryHandler<GetProjectHealthScoreQuery, ProjectHealthScoreDto>
{
    public async Task<ProjectHealthScoreDto> Handle(GetProjectHealthScoreQuery request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.HealthAnalysis, cancellationToken);
        var projectId = await module.GetProjectIdAsync(request.OrganizationId, request.ProjectPublicId, cancellationToken);
        var open = await dbContext.ArchitectureFindings.AsNoTracking()
            .Where(f => f.OrganizationId == request.OrganizationId && f.ProjectId == projectId && f.ResolvedAt == null)
            .OrderBy(f => f.Id)
            .ToListAsync(cancellationToken);
        return new ProjectHealthScoreDto(request.ProjectPublicId, HealthAnalysisService.Score(open),
            open.Select(HealthAnalysisService.ToDto).ToList());
    }
}
