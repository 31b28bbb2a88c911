/*
 * Describes a request to add an API spec snapshot to a documentation version. Its attributes
 * require the DocsWrite permission plus Editor project access, and it yields the new id and the
 * spec name.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.AddApiSpecSnapshot;

[RequirePermission(Permissions.DocsWrite)]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record AddApiSpecSnapshotCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid SourceSpecPublicId,
    Guid? ParentFolderPublicId,
    bool PlaygroundEnabled,
    long CreatedByUserId) : ICommand<AddApiSpecSnapshotResult>, IProjectScoped;

public record AddApiSpecSnapshotResult(Guid Id, string SpecName);
