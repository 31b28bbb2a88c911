using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.UnpublishPortal;

/// <summary>
/// Unpublishes the documentation portal of a documentation container.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UnpublishPortalCommand : ICommand, IProjectScoped
{
    /// <summary>Initializes a new instance of the <see cref="UnpublishPortalCommand"/> record.</summary>
    public UnpublishPortalCommand(Guid ProjectPublicId, Guid DocumentationPublicId, long ModifiedByUserId)
    {
        // Only the container identifier is needed because the portal belongs to the whole
        // documentation container. The project identifier is still required so the project-scoped
        // Editor check can run before anything is unpublished.
        this.ProjectPublicId = ProjectPublicId;
        this.DocumentationPublicId = DocumentationPublicId;
        this.ModifiedByUserId = ModifiedByUserId;
    }

    /// <summary>Gets the public identifier of the project.</summary>
    public Guid ProjectPublicId { get; init; }

    /// <summary>Gets the public identifier of the documentation container to unpublish.</summary>
    public Guid DocumentationPublicId { get; init; }

    /// <summary>Gets the user identifier of the caller performing the unpublish.</summary>
    public long ModifiedByUserId { get; init; }
}
