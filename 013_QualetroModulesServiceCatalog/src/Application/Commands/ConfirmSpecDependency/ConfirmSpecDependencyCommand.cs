using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Commands.ConfirmSpecDependency;

/// <summary>
/// Confirms a (potentially suggested) dependency. Project access is checked
/// against the owning Spec given by <see cref="SpecPublicId"/>.
/// </summary>
[RequirePermission("catalog:write")]
[RequireProjectAccessVia(ProjectScopedResource.ApiSpecification, "SpecPublicId", TeamProjectRole.Editor)]
public record ConfirmSpecDependencyCommand(
    long OrganizationId,
    Guid SpecPublicId,                   // owning Spec
    Guid DependencyPublicId,
    long ModifierUserId
) : ICommand<SpecDependencyDto>;
