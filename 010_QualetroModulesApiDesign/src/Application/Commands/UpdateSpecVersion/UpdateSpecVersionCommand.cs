using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateSpecVersion;

/// <summary>
/// Needs the specs:write permission plus Editor access to the project. ExpectedRowVersion carries
/// the row version the caller last read, so a concurrent edit is reported through
/// ConcurrencyResult.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateSpecVersionCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    string? ReleaseNotes,
    long ModifierUserId,
    byte[] ExpectedRowVersion) : ICommand<ConcurrencyResult>, IProjectScoped;
