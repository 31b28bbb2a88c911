using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Commands.CreateExternalService;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>
/// Adds an external service to the organization's catalog; a key of the known catalog fills the
/// fields left empty from its entry.
/// </summary>
public class CreateExternalServiceCommandHandler(ServiceCatalogDbContext dbContext, IBillingModule billing)
    : ICommandHandler<CreateExternalServiceCommand, ExternalServiceDto>
{
    public async Task<ExternalServiceDto> Handle(CreateExternalServiceCommand request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        // Whitespace-only values are rejected. Name is checked first, so it is the error reported
        // when both are missing.
        if (string.IsNullOrWhiteSpace(request.Name))
            throw ValidationException.ForProperty(nameof(request.Name), "Name is required.");
        if (string.IsNullOrWhiteSpace(request.CatalogKey))
            throw ValidationException.ForProperty(nameof(request.CatalogKey), "CatalogKey is required.");

        // Null for a key the known catalog doesn't hold; then only the request's own fields are
        // used.
        var known = KnownExternalServices.Find(request.CatalogKey);
        var service = new ExternalService
        {
            OrganizationId = request.OrganizationId,
            CatalogKey = request.CatalogKey.Trim(),
            Name = request.Name.Trim(),
            BaseUrl = request.BaseUrl ?? known?.BaseUrl,
            LogoUrl = request.LogoUrl ?? known?.LogoUrl,
            Description = request.Description ?? known?.Description,
            DocsUrl = request.DocsUrl ?? known?.DocsUrl,
        };
        service.SetCreated(request.CreatorUserId);
        dbContext.ExternalServices.Add(service);
        await dbContext.SaveChangesAsync(cancellationToken);
        // SaveChangesAsync has run by this point, so the DTO carries the stored ids.
        return ServiceCatalogModule.ToDto(service);
    }
}
