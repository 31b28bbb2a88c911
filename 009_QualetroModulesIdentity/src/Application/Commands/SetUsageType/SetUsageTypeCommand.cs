using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.SetUsageType;

/// <summary>
/// Org-admin corrects the registration-time usage signal.
/// <c>RequirePermission("org:manage-settings")</c> + IOrgContextScoped both
/// gate this.
/// </summary>
[RequirePermission("org:manage-settings")]
[RequireOrgContextMatch]
public record SetUsageTypeCommand(
    Guid OrganizationPublicId,
    UsageType UsageType,
    long UserId) : ICommand<OrganizationDto>, IOrgContextScoped;
