/*
 * Requests deletion of an organization's custom style-guide rule, identified by its PublicId, with
 * no result DTO.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteCustomStyleGuideRule;

/// <summary>
/// Only a permission check is declared here: no project-access attribute and no IProjectScoped.
/// </summary>
[RequirePermission(new[] { "specs:delete" })]
public record DeleteCustomStyleGuideRuleCommand(
    long OrganizationId,
    Guid PublicId)
    : ICommand;
