using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.UndeployPortalVersion;

/// <summary>
/// Undeploys a documentation version from the portal.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UndeployPortalVersionCommand : ICommand, IProjectScoped
{
    /// <summary>Initializes a new instance of the <see cref="UndeployPortalVersionCommand"/> record.</summary>
    public UndeployPortalVersionCommand(
        Guid ProjectPublicId,
        Guid DocumentationPublicId,
        Guid DocVersionPublicId,
        long UserId)
    {
        // This takes a version identifier, unlike UnpublishPortalCommand, so it acts on one
        // deployed version rather than on the whole portal. Both commands require the same
        // docs:manage-portal permission.
        this.ProjectPublicId = ProjectPublicId;
        this.DocumentationPublicId = DocumentationPublicId;
        this.DocVersionPublicId = DocVersionPublicId;
        // The caller here is named UserId, not ModifiedByUserId as in the other commands, so code
        // that reads the caller generically must handle both property names.
        this.UserId = UserId;
    }

    /// <summary>Gets the public identifier of the project owning the documentation container.</summary>
    public Guid ProjectPublicId { get; init; }

    /// <summary>Gets the public identifier of the documentation container.</summary>
    public Guid DocumentationPublicId { get; init; }

    /// <summary>Gets the public identifier of the documentation version to undeploy.</summary>
    public Guid DocVersionPublicId { get; init; }

    /// <summary>Gets the user identifier of the caller performing the undeploy.</summary>
    public long UserId { get; init; }
}
