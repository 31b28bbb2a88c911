/*
 * Command record carrying an organization's new Name and optional Description, plus the acting
 * UserId, whose handling yields an OrganizationDto.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.UpdateOrganization;

[RequirePermission("org:manage-settings")]
[RequireOrgContextMatch]
public record UpdateOrganizationCommand(
    Guid OrganizationPublicId,
    string Name,
    string? Description,
    long UserId) : ICommand<OrganizationDto>, IOrgContextScoped;
