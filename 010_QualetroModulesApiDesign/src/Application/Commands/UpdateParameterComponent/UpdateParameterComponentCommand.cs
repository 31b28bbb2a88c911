/*
 * Positional record holding the new values for one parameter component within a spec version,
 * answered with a ParameterComponentDetailDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateParameterComponent;

/// <summary>
/// Unlike UpdateParameterCommand, Location and SchemaType arrive as plain strings rather than
/// enums, no member has a default, and an OrganizationId is carried as well.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateParameterComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid ParameterComponentPublicId,
    string Name,
    string Location,
    string SchemaType,
    bool Required,
    string? Description,
    string? SchemaFormat,
    Guid? SchemaPublicId,
    string? Example,
    string? DefaultValue,
    bool IsDeprecated,
    long ModifierUserId,
    byte[] ExpectedRowVersion) : ICommand<ParameterComponentDetailDto>, IProjectScoped;
