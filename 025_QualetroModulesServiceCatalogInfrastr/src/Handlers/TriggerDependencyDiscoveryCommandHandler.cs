using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Commands.TriggerDependencyDiscovery;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>Runs dependency discovery over the project now and returns the finished run.</summary>
public class TriggerDependencyDiscoveryCommandHandler(ServiceCatalogModule module, DependencyDiscoveryService discovery, IBillingModule billing)
    : ICommandHandler<TriggerDependencyDiscoveryCommand, DependencyDiscoveryRunDto>
{
    public async Task<DependencyDiscoveryRunDto> Handle(TriggerDependencyDiscoveryCommand request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        var projectId = await module.GetProjectIdAsync(request.OrganizationId, request.ProjectPublicId, cancellationToken);
        // Awaited within the request, so the caller waits for the whole discovery.
        var run = await discovery.RunAsync(request.OrganizationId, projectId, request.ProjectPublicId, request.RunType, request.RunByUserId, cancellationToken);
        return ToDto(run);
    }

    /// <summary>
    /// Shared with the runs query; RunType goes out as its enum name via ToString, so renaming a
    /// member changes the returned value.
    /// </summary>
    internal static DependencyDiscoveryRunDto ToDto(DependencyDiscoveryRun r) =>
        new(r.PublicId, r.ProjectPublicId, r.RunType.ToString(), r.StartedAt, r.CompletedAt,
            r.SuggestionsFound, r.Added, r.Updated, r.SkippedRejected, r.SkippedActive);
}
