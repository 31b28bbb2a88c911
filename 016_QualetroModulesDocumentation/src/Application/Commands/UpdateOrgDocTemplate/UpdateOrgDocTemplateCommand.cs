using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Documentation.Application.Queries.GetOrgDocTemplates;

namespace Qualetro.Modules.Documentation.Application.Commands.UpdateOrgDocTemplate;

/// <summary>
/// Updates an organization-level documentation template. Requires the
/// org:manage-settings permission. <see cref="ExpectedRowVersion"/> optionally
/// carries the row version of the editor's loaded copy.
/// </summary>
[RequirePermission("org:manage-settings")]
public record UpdateOrgDocTemplateCommand(
    Guid TemplatePublicId,
    long OrganizationId,
    string Name,
    string Content,
    string? Description,
    long ModifiedByUserId,
    byte[]? ExpectedRowVersion = null) : ICommand<OrgDocTemplateDto>;
