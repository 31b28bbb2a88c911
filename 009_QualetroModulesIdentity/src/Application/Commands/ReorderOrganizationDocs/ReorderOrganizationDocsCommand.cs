using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.ReorderOrganizationDocs;

/// <summary>Command to reorder published organization docs.</summary>
/// <remarks>
/// <para><see cref="RequirePermissionAttribute"/> → "org:manage-settings".</para>
/// <para><see cref="DocIds"/> is the new order.</para>
/// </remarks>
[RequirePermission("org:manage-settings")]
public record ReorderOrganizationDocsCommand(
    Guid OrganizationPublicId,
    IReadOnlyList<Guid> DocIds,
    long ModifierUserId
) : ICommand<Unit>;
