using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.PublishOrganizationDoc;

/// <summary>Command to publish an organization doc.</summary>
/// <remarks>
/// <para><see cref="RequirePermissionAttribute"/> → "org:manage-settings".</para>
/// </remarks>
[RequirePermission("org:manage-settings")]
public record PublishOrganizationDocCommand(
    Guid OrganizationPublicId,
    Guid DocPublicId,
    long ModifierUserId
) : ICommand<Unit>;
