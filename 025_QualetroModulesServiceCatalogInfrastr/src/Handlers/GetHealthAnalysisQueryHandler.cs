using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetHealthAnalysis;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>The organization's latest health analysis with its open findings; before any, a clean 100.</summary>
public class GetHealthAnalysisQueryHandler(ServiceCatalogDbContext dbContext, IBillingModule billing)
    : IQueryHandler<GetHealthAnalysisQuery, HealthAnalysisDto>
{
    public async Task<HealthAnalysisDto> Handle(GetHealthAnalysisQuery request, CancellationToken cancellationToken)
    {
        // Gated by the Health Analysis feature, not Service Catalog.
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.HealthAnalysis, cancellationToken);
        // Highest Id counts as latest; null when the organization has none, and ToDto turns that
        // into the clean 100.
        var latest = await dbContext.HealthAnalyses.AsNoTracking()
            .Where(a => a.OrganizationId == request.OrganizationId)
            .OrderByDescending(a => a.Id)
            .FirstOrDefaultAsync(cancellationToken);
        // Open means ResolvedAt is null; ordering by Id keeps the list stable between calls.
        var open = await dbContext.ArchitectureFindings.AsNoTracking()
            .Where(f => f.OrganizationId == request.OrganizationId && f.ResolvedAt == null)
            .OrderBy(f => f.Id)
            .ToListAsync(cancellationToken);
        return HealthAnalysisService.ToDto(latest, open);
    }
}
