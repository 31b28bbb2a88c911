using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Application.Commands.DeleteWebhook;

/// <summary>
/// Soft-deletes a webhook endpoint from a Workspace (tenant-scoped via
/// <paramref name="OrganizationId"/>, addressed by PublicId). Recoverable via
/// IgnoreQueryFilters — nothing is hard-deleted. Existing deliveries are left
/// untouched.
/// </summary>
[RequirePermission("notifications:manage")]
public record DeleteWebhookCommand(
    long OrganizationId,
    Guid WebhookPublicId,
    long DeleterUserId
) : ICommand;
