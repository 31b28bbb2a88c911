using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetServiceDetail;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>The detail of the project's service: its first spec.</summary>
public class GetServiceDetailQueryHandler(ServiceCatalogModule module, ScorecardService scorecards, IApiDesignModule apiDesign, IBillingModule billing)
    : IQueryHandler<GetServiceDetailQuery, ServiceDetailDto>
{
    public async Task<ServiceDetailDto> Handle(GetServiceDetailQuery request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        // The project id is resolved with the organization before specs are matched against it.
        var projectId = await module.GetProjectIdAsync(request.OrganizationId, request.ProjectPublicId, cancellationToken);
        // The service is the project's spec with the lowest SpecId; a project without specs is
        // NotFound.
        var spec = (await apiDesign.GetSpecProjectMappingAsync(request.OrganizationId, cancellationToken)).Values
            .Where(s => s.ProjectId == projectId).MinBy(s => s.SpecId)
            ?? throw new NotFoundException("The project has no service.", "SERVICE_NOT_FOUND");
        return await scorecards.GetDetailAsync(request.OrganizationId, spec, cancellationToken);
    }
}
