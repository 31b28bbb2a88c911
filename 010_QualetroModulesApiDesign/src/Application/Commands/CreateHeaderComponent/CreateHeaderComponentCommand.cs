/*
 * Carries every field for creating a header component in a spec version and yields a
 * HeaderComponentDetailDto, requiring Editor access and specs:write.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderComponent;

/// <summary>
/// Name, SchemaType and both flags are required, while Description, SchemaFormat, SchemaPublicId,
/// Example and DefaultValue are nullable.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("specs:write")]
public record CreateHeaderComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    string Name,
    string SchemaType,
    bool Required,
    string? Description,
    string? SchemaFormat,
    Guid? SchemaPublicId,
    string? Example,
    string? DefaultValue,
    bool IsDeprecated,
    long CreatorUserId) : ICommand<HeaderComponentDetailDto>, IProjectScoped;
