/*
 * Requests deletion of an organization's documentation template, recording the deleting user.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.DeleteOrgDocTemplate;

/// <summary>
/// Organization-scoped only: there is no project-access attribute and no IProjectScoped.
/// </summary>
[RequirePermission("org:manage-settings")]
public record DeleteOrgDocTemplateCommand(
    Guid TemplatePublicId,
    long OrganizationId,
    long DeletedByUserId) : ICommand;
