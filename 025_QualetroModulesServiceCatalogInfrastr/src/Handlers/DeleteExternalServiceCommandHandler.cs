using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Commands.DeleteExternalService;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>Hard-deletes the external service; the dependencies on it go with it.</summary>
public class DeleteExternalServiceCommandHandler(ServiceCatalogDbContext dbContext, IBillingModule billing)
    : ICommandHandler<DeleteExternalServiceCommand, Unit>
{
    public async Task<Unit> Handle(DeleteExternalServiceCommand request, CancellationToken cancellationToken)
    {
        // Checked first, so nothing is read or removed if the feature check fails.
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        // The organization is matched too, so another organization's public id gets the same
        // not-found as an unknown one.
        var service = await dbContext.ExternalServices
            .FirstOrDefaultAsync(s => s.PublicId == request.ExternalServicePublicId && s.OrganizationId == request.OrganizationId, cancellationToken)
            ?? throw new NotFoundException("External service not found.", "EXTERNAL_SERVICE_NOT_FOUND");
        // Endpoints are loaded so the context tracks them with their dependency when it is
        // removed.
        var dependencies = await dbContext.SpecDependencies.Include(d => d.Endpoints)
            .Where(d => d.ExternalServiceId == service.Id).ToListAsync(cancellationToken);
        dbContext.SpecDependencies.RemoveRange(dependencies);
        dbContext.ExternalServices.Remove(service);
        // A single SaveChanges carries the dependencies and the service, so they are deleted
        // together or not at all.
        await dbContext.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
