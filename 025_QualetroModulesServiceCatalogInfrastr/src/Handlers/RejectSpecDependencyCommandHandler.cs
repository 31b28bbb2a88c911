using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Commands.RejectSpecDependency;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>Rejects a pending (Suggested) dependency; discovery does not suggest it again.</summary>
public class RejectSpecDependencyCommandHandler(ServiceCatalogModule module, IBillingModule billing)
    : ICommandHandler<RejectSpecDependencyCommand, SpecDependencyDto>
{
    public async Task<SpecDependencyDto> Handle(RejectSpecDependencyCommand request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        // Suggested is the only status passed as allowed to move to Rejected; ChangeStatusAsync
        // gets the target and the allowed sources.
        return await module.ChangeStatusAsync(request.OrganizationId, request.SpecPublicId, request.DependencyPublicId, request.ModifierUserId,
            DependencyStatus.Rejected, [DependencyStatus.Suggested], cancellationToken);
    }
}
