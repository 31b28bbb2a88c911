using Qualetro.Modules.ServiceCatalog.Application.Commands.ConfirmSpecDependency;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>Confirms a suggested (or earlier rejected) dependency: it becomes Active.</summary>
public class ConfirmSpecDependencyCommandHandler(ServiceCatalogModule module)
    : ICommandHandler<ConfirmSpecDependencyCommand, SpecDependencyDto>
{
    public Task<SpecDependencyDto> Handle(ConfirmSpecDependencyCommand request, CancellationToken cancellationToken) =>
        module.ChangeStatusAsync(request.OrganizationId, request.SpecPublicId, request.DependencyPublicId, request.ModifierUserId,
            DependencyStatus.Active, [DependencyStatus.Suggested, DependencyStatus.Rejected], cancellationToken);
}
