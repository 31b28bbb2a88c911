using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetHealthAnalysis;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>The organization's latest health analysis with its open findings; before any, a clean 100.</summary>
public class GetHealthAnalysisQueryHandler(ServiceCatalogDbContext dbContext)
    : IQueryHandler<GetHealthAnalysisQuery, HealthAnalysisDto>
{
    public async Task<HealthAnalysisDto> Handle(GetHealthAnalysisQuery request, CancellationToken cancellationToken)
    {
        var latest = await dbContext.HealthAnalyses.AsNoTracking()
            .Where(a => a.OrganizationId == request.OrganizationId)
            .OrderByDescending(a => a.Id)
            .FirstOrDefaultAsync(cancellationToken);
        var open = await dbContext.ArchitectureFindings.AsNoTracking()
            .Where(f => f.OrganizationId == request.OrganizationId && f.ResolvedAt == null)
            .OrderBy(f => f.Id)
            .ToListAsync(cancellationToken);
        return HealthAnalysisService.ToDto(latest, open);
    }
}
