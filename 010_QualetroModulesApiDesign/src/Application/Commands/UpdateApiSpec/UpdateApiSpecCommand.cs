/*
 * Command record for editing an API spec's metadata; its result type is ConcurrencyResult, and it
 * carries an optional expected row version.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateApiSpec;

/// <summary>
/// Tagged with the specs:write permission and Editor project-role requirements.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateApiSpecCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    string? Name,
    string? Version,
    string? Description,
    string? BasePath,
    string? ServerUrl,
    long ModifierUserId,
    byte[]? ExpectedRowVersion) : ICommand<ConcurrencyResult>, IProjectScoped;
