/*
 * Immutable record carrying a parameter definition for one spec version, located by project, spec
 * and version public ids; sending it yields a ParameterComponentDetailDto.
 */
using MediatR;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateParameterComponent;

/// <summary>
/// Tagged with specs:write and an Editor project role, and implements IProjectScoped.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateParameterComponentCommand(
    long OrganizationId, Guid ProjectPublicId, Guid SpecPublicId, Guid VersionPublicId,
    string Name, string Location, string SchemaType, bool Required,
    string? Description, string? SchemaFormat, Guid? SchemaPublicId, string? Example,
    string? DefaultValue, bool IsDeprecated, long CreatorUserId) : ICommand<ParameterComponentDetailDto>, IProjectScoped;
