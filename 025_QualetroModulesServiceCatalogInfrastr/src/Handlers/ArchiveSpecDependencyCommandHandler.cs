using Qualetro.Modules.ServiceCatalog.Application.Commands.ArchiveSpecDependency;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>Archives an Active or Suggested dependency: it no longer counts in impact analysis or the graph.</summary>
public class ArchiveSpecDependencyCommandHandler(ServiceCatalogModule module)
    : ICommandHandler<ArchiveSpecDependencyCommand, SpecDependencyDto>
{
    public Task<SpecDependencyDto> Handle(ArchiveSpecDependencyCommand request, CancellationToken cancellationToken) =>
        module.ChangeStatusAsync(request.OrganizationId, request.SpecPublicId, request.DependencyPublicId, request.ModifierUserId,
            DependencyStatus.Archived, [DependencyStatus.Active, DependencyStatus.Suggested], cancellationToken);
}
