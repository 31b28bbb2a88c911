using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateFolder;

/// <summary>
/// Partially updates a folder's name and/or icon.
/// Only non-null properties are applied; omitted properties keep existing values.
/// ProjectPublicId is required for authorization decoration.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateFolderCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid FolderPublicId,
    string? Name,
    string? Icon,
    long ModifierUserId,
    byte[]? ExpectedRowVersion) : ICommand<ConcurrencyResult>, IProjectScoped;
