using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Commands.UpdateSpecDependency;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>Updates purpose, criticality, type and the endpoint list (replaced whole).</summary>
public class UpdateSpecDependencyCommandHandler(ServiceCatalogDbContext dbContext, ServiceCatalogModule module, IBillingModule billing)
    : ICommandHandler<UpdateSpecDependencyCommand, SpecDependencyDto>
{
    public async Task<SpecDependencyDto> Handle(UpdateSpecDependencyCommand request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        // The dependency comes back tracked and with its endpoints loaded, which the endpoint
        // replacement below needs.
        var dependency = await module.FindDependencyAsync(request.OrganizationId, request.SpecPublicId, request.DependencyPublicId, cancellationToken);
        dependency.Purpose = request.Purpose;
        dependency.Criticality = request.Criticality;
        dependency.DependencyType = request.DependencyType;
        // The old endpoint rows are marked for deletion before the new list is set, so the list is
        // replaced whole rather than added to.
        dbContext.SpecDependencyEndpoints.RemoveRange(dependency.Endpoints);
        dependency.Endpoints = CreateSpecDependencyCommandHandler.ToEndpoints(request.Endpoints);
        dependency.SetModified(request.ModifierUserId);
        await dbContext.SaveChangesAsync(cancellationToken);
        // The entity is reloaded by id so the result carries spec names and the external service,
        // which the tracked entity does not have.
        return await module.ToDtoAsync(dependency.Id, cancellationToken);
    }
}
