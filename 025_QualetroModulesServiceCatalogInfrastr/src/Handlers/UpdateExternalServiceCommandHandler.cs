using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Commands.UpdateExternalService;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

public class UpdateExternalServiceCommandHandler(ServiceCatalogDbContext dbContext, IBillingModule billing)
    : ICommandHandler<UpdateExternalServiceCommand, ExternalServiceDto>
{
    public async Task<ExternalServiceDto> Handle(UpdateExternalServiceCommand request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        // A name of only whitespace is refused. The stored name is trimmed, so "  Stripe " is
        // saved as "Stripe".
        if (string.IsNullOrWhiteSpace(request.Name))
            throw ValidationException.ForProperty(nameof(request.Name), "Name is required.");
        // Matching on the organization as well as the public id means another organization's
        // service is reported as not found.
        var service = await dbContext.ExternalServices
            .FirstOrDefaultAsync(s => s.PublicId == request.ExternalServicePublicId && s.OrganizationId == request.OrganizationId, cancellationToken)
            ?? throw new NotFoundException("External service not found.", "EXTERNAL_SERVICE_NOT_FOUND");
        service.Name = request.Name.Trim();
        // The optional fields are replaced as sent, so a null clears a value. Only the name is
        // trimmed.
        service.BaseUrl = request.BaseUrl;
        service.LogoUrl = request.LogoUrl;
        service.Description = request.Description;
        service.DocsUrl = request.DocsUrl;
        service.SetModified(request.ModifierUserId);
        await dbContext.SaveChangesAsync(cancellationToken);
        return ServiceCatalogModule.ToDto(service);
    }
}
