using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateOrgHeaderComponent;

/// <summary>
/// Creates a new org-level header component.
/// </summary>
[RequirePermission("org:manage-governance")]
public record CreateOrgHeaderComponentCommand(
    long OrganizationId,
    string Name,
    string SchemaType,
    bool Required,
    string? Description,
    string? SchemaFormat,
    string? Example,
    string? DefaultValue,
    bool IsDeprecated,
    long CreatorUserId) : ICommand<HeaderComponentDetailDto>;
