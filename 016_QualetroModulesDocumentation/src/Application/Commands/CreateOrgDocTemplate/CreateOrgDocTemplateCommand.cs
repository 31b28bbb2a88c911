/*
 * Command record for an organization-level template carrying page type, name, content, optional
 * Description and creator; it has only a permission attribute and, unlike project commands, no
 * IProjectScoped marker.
 */
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.CreateOrgDocTemplate;

[RequirePermission("org:manage-settings")]
public record CreateOrgDocTemplateCommand(
    long OrganizationId,
    DocPageType PageType,
    string Name,
    string Content,
    string? Description,
    long CreatedByUserId) : ICommand<CreateOrgDocTemplateResult>;
