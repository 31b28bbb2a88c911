using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Commands.TriggerHealthAnalysis;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

public class TriggerHealthAnalysisCommandHandler(HealthAnalysisService health, IBillingModule billing)
    : ICommandHandler<TriggerHealthAnalysisCommand, HealthAnalysisDto>
{
    public async Task<HealthAnalysisDto> Handle(TriggerHealthAnalysisCommand request, CancellationToken cancellationToken)
    {
        // The feature check runs before the analysis, which resolves earlier findings and saves
        // before it returns.
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.HealthAnalysis, cancellationToken);
        var analysis = await health.RunAsync(request.OrganizationId, request.UserId, cancellationToken);
        // After RunAsync the open findings are exactly this run's findings, so they are passed as
        // they stand.
        return HealthAnalysisService.ToDto(analysis, analysis.Findings);
    }
}
