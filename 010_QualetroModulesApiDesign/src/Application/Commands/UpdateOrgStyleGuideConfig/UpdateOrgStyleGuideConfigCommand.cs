using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgStyleGuideConfig;

/// <summary>
/// Command to update the org-wide style guide configuration (enable/disable, enforce on publish).
/// </summary>
[RequirePermission("org:manage-governance")]
public record UpdateOrgStyleGuideConfigCommand(
    long OrganizationId,
    bool? IsEnabled,
    bool? EnforceOnPublish,
    long ModifierUserId) : ICommand<OrgStyleGuideConfigDto>;
