using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Documentation.Application.Queries.GetDocTree;

namespace Qualetro.Modules.Documentation.Application.Commands.UpdateDocFolder;

/// <summary>
/// Updates the name, icon, or description of an existing folder within a documentation
/// version tree. Returns the updated folder DTO.
/// </summary>
[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateDocFolderCommand : ICommand<DocTreeFolderDto>, IProjectScoped
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateDocFolderCommand"/> class.
    /// </summary>
    /// <param name="ProjectPublicId">Public identifier of the owning project.</param>
    /// <param name="DocumentationPublicId">Public identifier of the parent documentation container.</param>
    /// <param name="VersionPublicId">Public identifier of the documentation version that contains the folder.</param>
    /// <param name="FolderPublicId">Public identifier of the folder to update.</param>
    /// <param name="Name">New display name for the folder.</param>
    /// <param name="Icon">New icon name for the folder.</param>
    /// <param name="Description">New description for the folder.</param>
    /// <param name="ModifiedByUserId">User identifier of the caller performing the update.</param>
    /// <param name="IsSection">
    /// Optional new value for the folder's <c>IsSection</c> flag; <see langword="null"/> when no change is requested.
    /// </param>
    /// <param name="ExpectedRowVersion">
    /// Optional optimistic-concurrency token from the editor's last load.
    /// </param>
    /// <param name="Slug">
    /// Optional new URL slug; <see langword="null"/> when no change is requested.
    /// </param>
    public UpdateDocFolderCommand(
        Guid ProjectPublicId,
        Guid DocumentationPublicId,
        Guid VersionPublicId,
        Guid FolderPublicId,
        string Name,
        string Icon,
        string Description,
        long ModifiedByUserId,
        bool? IsSection = null,
        byte[]? ExpectedRowVersion = null,
        string? Slug = null)
    {
        // The constructor copies every argument straight into its property with no checks, so a
        // null or empty Name, Icon or Description arrives unchanged and must be rejected or
        // handled by whoever consumes the command. Because these are init properties, a `with`
        // expression can produce a copy that never runs this constructor.
        this.ProjectPublicId = ProjectPublicId;
        this.DocumentationPublicId = DocumentationPublicId;
        this.VersionPublicId = VersionPublicId;
        this.FolderPublicId = FolderPublicId;
        this.Name = Name;
        this.Icon = Icon;
        this.Description = Description;
        this.ModifiedByUserId = ModifiedByUserId;
        // IsSection and Slug are three-state: null means leave the stored value alone, while a
        // value replaces it. Passing false is therefore a real change, not a default, and callers
        // that mean no change must pass null.
        this.IsSection = IsSection;
        // The array reference is kept as given, not copied, so a caller that mutates it after
        // sending changes the token this command carries. Record equality compares the reference,
        // not the bytes, so two commands with equal tokens in separate arrays compare unequal.
        this.ExpectedRowVersion = ExpectedRowVersion;
        this.Slug = Slug;
    }

    /// <summary>Gets the public identifier of the project that owns the folder.</summary>
    public Guid ProjectPublicId { get; init; }

    /// <summary>Gets the public identifier of the documentation container.</summary>
    public Guid DocumentationPublicId { get; init; }

    /// <summary>Gets the public identifier of the documentation version that contains the folder.</summary>
    public Guid VersionPublicId { get; init; }

    /// <summary>Gets the public identifier of the folder to update.</summary>
    public Guid FolderPublicId { get; init; }

    /// <summary>Gets the new display name for the folder.</summary>
    public string Name { get; init; }

    /// <summary>Gets the new icon name for the folder.</summary>
    public string Icon { get; init; }

    /// <summary>Gets the new description for the folder.</summary>
    public string Description { get; init; }

    /// <summary>Gets the user identifier of the caller performing the update.</summary>
    public long ModifiedByUserId { get; init; }

    /// <summary>
    /// Gets the optional new value for the folder's <c>IsSection</c> flag.
    /// <see langword="null"/> means no change is requested.
    /// </summary>
    public bool? IsSection { get; init; }

    /// <summary>Gets the optional expected row-version for optimistic concurrency.</summary>
    public byte[]? ExpectedRowVersion { get; init; }

    /// <summary>Gets the optional new navigation slug. <see langword="null"/> means no change is requested.</summary>
    public string? Slug { get; init; }
}
