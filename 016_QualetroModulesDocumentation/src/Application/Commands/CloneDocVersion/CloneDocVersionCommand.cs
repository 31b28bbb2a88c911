/*
 * Declares a project-scoped command, gated by docs:publish and Editor project access, that names a
 * source version, the specs to update and the creating user; its result carries an id and a
 * version number.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.CloneDocVersion;

[RequirePermission("docs:publish")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CloneDocVersionCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid SourceVersionPublicId,
    IReadOnlyList<Guid> SpecPublicIdsToUpdate,
    long CreatedByUserId) : ICommand<CloneDocVersionResult>, IProjectScoped;

public record CloneDocVersionResult(Guid Id, int VersionNumber);
