using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.UpdateApiSpecSnapshot;

/// <summary>
/// Updates the <c>playgroundEnabled</c> and <c>autoSyncEnabled</c> flags on an API spec snapshot node,
/// optionally requesting a snapshot refresh.
/// </summary>
[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateApiSpecSnapshotCommand : ICommand, IProjectScoped
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateApiSpecSnapshotCommand"/> class.
    /// </summary>
    /// <param name="ProjectPublicId">Public identifier of the owning project.</param>
    /// <param name="DocumentationPublicId">Public identifier of the documentation container.</param>
    /// <param name="VersionPublicId">Public identifier of the documentation version that owns the snapshot.</param>
    /// <param name="SnapshotPublicId">Public identifier of the API spec snapshot node to update.</param>
    /// <param name="PlaygroundEnabled">
    /// New value for the snapshot's <c>playgroundEnabled</c> flag; <see langword="null"/> when no change is requested.
    /// </param>
    /// <param name="RefreshSnapshot">
    /// Whether the snapshot should be refreshed.
    /// </param>
    /// <param name="ModifiedByUserId">User identifier of the caller performing the update.</param>
    /// <param name="AutoSyncEnabled">
    /// New value for the snapshot's <c>autoSyncEnabled</c> flag; <see langword="null"/> when no change is requested.
    /// </param>
    public UpdateApiSpecSnapshotCommand(
        Guid ProjectPublicId,
        Guid DocumentationPublicId,
        Guid VersionPublicId,
        Guid SnapshotPublicId,
        bool? PlaygroundEnabled,
        bool RefreshSnapshot,
        long ModifiedByUserId,
        bool? AutoSyncEnabled = null)
    {
        // The public identifiers are stored without validation; Guid.Empty is accepted here like
        // any other value.
        this.ProjectPublicId = ProjectPublicId;
        this.DocumentationPublicId = DocumentationPublicId;
        this.VersionPublicId = VersionPublicId;
        this.SnapshotPublicId = SnapshotPublicId;
        // PlaygroundEnabled and AutoSyncEnabled are nullable so a request can change one flag
        // without touching the other. Null leaves the flag as it is; true or false sets it.
        // PlaygroundEnabled has no default, so every caller must state it, even as null.
        this.PlaygroundEnabled = PlaygroundEnabled;
        // RefreshSnapshot is a plain bool, unlike the flags, so every request says yes or no to a
        // refresh. A request with both flags null and this false asks for nothing to change.
        this.RefreshSnapshot = RefreshSnapshot;
        this.ModifiedByUserId = ModifiedByUserId;
        this.AutoSyncEnabled = AutoSyncEnabled;
    }

    /// <summary>Gets the public identifier of the owning project.</summary>
    public Guid ProjectPublicId { get; init; }

    /// <summary>Gets the public identifier of the documentation container.</summary>
    public Guid DocumentationPublicId { get; init; }

    /// <summary>Gets the public identifier of the documentation version that owns the snapshot.</summary>
    public Guid VersionPublicId { get; init; }

    /// <summary>Gets the public identifier of the API spec snapshot node.</summary>
    public Guid SnapshotPublicId { get; init; }

    /// <summary>
    /// Gets the requested <c>playgroundEnabled</c> value.
    /// <see langword="null"/> means "no change requested".
    /// </summary>
    public bool? PlaygroundEnabled { get; init; }

    /// <summary>
    /// Gets a value indicating whether the snapshot should be refreshed.
    /// </summary>
    public bool RefreshSnapshot { get; init; }

    /// <summary>Gets the user identifier of the caller.</summary>
    public long ModifiedByUserId { get; init; }

    /// <summary>
    /// Gets the requested <c>autoSyncEnabled</c> value.
    /// <see langword="null"/> means "no change requested".
    /// </summary>
    public bool? AutoSyncEnabled { get; init; }
}
