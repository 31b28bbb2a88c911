using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Commands.ConfirmSpecDependency;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>Confirms a suggested (or earlier rejected) dependency: it becomes Active.</summary>
public class ConfirmSpecDependencyCommandHandler(ServiceCatalogModule module, IBillingModule billing)
    : ICommandHandler<ConfirmSpecDependencyCommand, SpecDependencyDto>
{
    public async Task<SpecDependencyDto> Handle(ConfirmSpecDependencyCommand request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        // Accepted from Suggested or Rejected only. Archived and already Active dependencies are
        // not in the list.
        return await module.ChangeStatusAsync(request.OrganizationId, request.SpecPublicId, request.DependencyPublicId, request.ModifierUserId,
            DependencyStatus.Active, [DependencyStatus.Suggested, DependencyStatus.Rejected], cancellationToken);
    }
}
