/*
 * Command record carrying a document's new Title, Content and Visibility (as free text),
 * identified by organization and document ids, yielding an OrganizationDocDetailDto.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.UpdateOrganizationDoc;

/// <summary>
/// Unlike UpdateOrganizationCommand, this command carries no RequireOrgContextMatch attribute and
/// does not implement IOrgContextScoped.
/// </summary>
[RequirePermission("org:manage-settings")]
public record UpdateOrganizationDocCommand(
    Guid OrganizationPublicId,
    Guid DocPublicId,
    string Title,
    string Content,
    string Visibility,
    long ModifierUserId) : ICommand<OrganizationDocDetailDto>;
