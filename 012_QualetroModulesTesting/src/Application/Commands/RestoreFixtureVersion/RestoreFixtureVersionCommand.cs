using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.RestoreFixtureVersion;

/// <summary>
/// Creates a NEW version of a fixture by copying the content of an
/// existing version. Existing versions are never mutated. New
/// version's <c>version_number</c> is one greater than the current
/// latest, and its <c>changelog</c> auto-records the source.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess]
public record RestoreFixtureVersionCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid FixturePublicId,
    int VersionNumber,
    long ModifierUserId)
    : ICommand<FixtureDetailDto>, IProjectScoped;
