using MediatR;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Commands.DeleteSpecDependency;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>
/// Deletes the dependency row whatever its status; rejecting instead keeps the row as Rejected.
/// </summary>
public class DeleteSpecDependencyCommandHandler(ServiceCatalogDbContext dbContext, ServiceCatalogModule module, IBillingModule billing)
    : ICommandHandler<DeleteSpecDependencyCommand, Unit>
{
    public async Task<Unit> Handle(DeleteSpecDependencyCommand request, CancellationToken cancellationToken)
    {
        // Checked first, so nothing is looked up or removed if the feature check fails.
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        var dependency = await module.FindDependencyAsync(request.OrganizationId, request.SpecPublicId, request.DependencyPublicId, cancellationToken);
        dbContext.SpecDependencies.Remove(dependency);
        await dbContext.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
