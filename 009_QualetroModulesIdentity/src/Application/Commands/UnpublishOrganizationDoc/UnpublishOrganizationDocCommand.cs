using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.UnpublishOrganizationDoc;

/// <summary>Admin revert — unpublishes an OrganizationDoc.</summary>
[RequirePermission("org:manage-settings")]
public record UnpublishOrganizationDocCommand(
    Guid OrganizationPublicId,
    Guid DocPublicId,
    long ModifierUserId) : ICommand<Unit>;
