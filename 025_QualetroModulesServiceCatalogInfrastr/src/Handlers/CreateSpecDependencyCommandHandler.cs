using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Commands.CreateSpecDependency;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>
/// Declares a dependency of a spec on exactly one target, another spec of the organization or an
/// external service of its catalog. A declared dependency is Active at once.
/// </summary>
public class CreateSpecDependencyCommandHandler(ServiceCatalogDbContext dbContext, ServiceCatalogModule module, IBillingModule billing)
    : ICommandHandler<CreateSpecDependencyCommand, SpecDependencyDto>
{
    public async Task<SpecDependencyDto> Handle(CreateSpecDependencyCommand request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        // Rejects giving both a target spec and an external service, and also giving neither.
        if (request.TargetSpecPublicId.HasValue == request.ExternalServicePublicId.HasValue)
            throw new ValidationException("Give either a target spec or an external service.", "INVALID_DEPENDENCY_TARGET");
        var source = await module.GetSpecAsync(request.OrganizationId, request.SpecPublicId, cancellationToken);
        var dependency = new SpecDependency
        {
            OrganizationId = request.OrganizationId,
            SourceSpecId = source.SpecId,
            Purpose = request.Purpose,
            Criticality = request.Criticality,
            DependencyType = request.DependencyType,
            Source = DependencySource.Manual,
            Status = DependencyStatus.Active,
            DiscoveredFrom = DependencyDiscoveredFrom.None,
            Endpoints = ToEndpoints(request.Endpoints),
        };
        if (request.TargetSpecPublicId is { } targetPublicId)
        {
            var target = await module.GetSpecAsync(request.OrganizationId, targetPublicId, cancellationToken);
            // Compares internal ids, so the same spec reached through its public id still counts
            // as self-dependency.
            if (target.SpecId == source.SpecId)
                throw new ValidationException("A spec cannot depend on itself.", "SELF_DEPENDENCY");
            dependency.TargetType = DependencyTargetType.InternalSpec;
            dependency.TargetSpecId = target.SpecId;
        }
        else
        {
            dependency.TargetType = DependencyTargetType.External;
            // The service must belong to the same organization. A service of another organization
            // gives NotFound, the same as a missing one.
            dependency.ExternalServiceId = await dbContext.ExternalServices
                .Where(s => s.PublicId == request.ExternalServicePublicId && s.OrganizationId == request.OrganizationId)
                .Select(s => (long?)s.Id)
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("External service not found.", "EXTERNAL_SERVICE_NOT_FOUND");
        }
        dependency.SetCreated(request.CreatorUserId);
        dbContext.SpecDependencies.Add(dependency);
        await dbContext.SaveChangesAsync(cancellationToken);
        // Reads the DTO back after saving, because Id is only assigned by the save.
        return await module.ToDtoAsync(dependency.Id, cancellationToken);
    }

    /// <summary>
    /// A null list gives an empty list. The method is upper-cased, so "get" becomes "GET", to fit
    /// the 10-character upper-case column. The path is kept as given.
    /// </summary>
    internal static List<SpecDependencyEndpoint> ToEndpoints(IReadOnlyList<SpecDependencyEndpointInput>? endpoints) =>
        (endpoints ?? []).Select(e => new SpecDependencyEndpoint
        {
            EndpointPublicId = e.EndpointPublicId,
            Method = e.Method?.ToUpperInvariant(),
            Path = e.Path,
        }).ToList();
}
