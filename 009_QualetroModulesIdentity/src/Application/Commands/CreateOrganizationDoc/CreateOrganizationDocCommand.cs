using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.CreateOrganizationDoc;

/// <summary>
/// Creates a new organization-scoped doc.
/// </summary>
[RequirePermission("org:manage-settings")]
[RequireOrgContextMatch]
public record CreateOrganizationDocCommand(
    Guid OrganizationPublicId,
    string Type,
    string Title,
    string Content,
    string Visibility,
    long CreatorUserId
) : ICommand<OrganizationDocDetailDto>, IOrgContextScoped;
