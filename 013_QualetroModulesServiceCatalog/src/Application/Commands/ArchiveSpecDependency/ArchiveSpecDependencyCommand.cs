/*
 * Command that archives one dependency of an API specification, identified by public ids within an
 * organization, and returns a SpecDependencyDto.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Commands.ArchiveSpecDependency;

/// <summary>
/// The string must match the SpecPublicId property, which the attribute uses to find the spec whose
/// project needs Editor access.
/// </summary>
[RequireProjectAccessVia(
    ProjectScopedResource.ApiSpecification,
    "SpecPublicId",
    TeamProjectRole.Editor)]
[RequirePermission("catalog:write")]
public record ArchiveSpecDependencyCommand(
    long OrganizationId,
    Guid SpecPublicId,
    Guid DependencyPublicId,
    long ModifierUserId) : ICommand<SpecDependencyDto>;
