using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Commands.ArchiveSpecDependency;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>Archives an Active or Suggested dependency: it no longer counts in impact analysis or the graph.</summary>
public class ArchiveSpecDependencyCommandHandler(ServiceCatalogModule module, IBillingModule billing)
    : ICommandHandler<ArchiveSpecDependencyCommand, SpecDependencyDto>
{
    public async Task<SpecDependencyDto> Handle(ArchiveSpecDependencyCommand request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        // Only Active and Suggested are accepted as the current status; a Rejected or already
        // Archived dependency is not in that list.
        return await module.ChangeStatusAsync(request.OrganizationId, request.SpecPublicId, request.DependencyPublicId, request.ModifierUserId,
            DependencyStatus.Archived, [DependencyStatus.Active, DependencyStatus.Suggested], cancellationToken);
    }
}
