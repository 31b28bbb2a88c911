using System;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.ApiDesign.Application.Commands.MoveFolder;

/// <summary>
/// Representa a solicitação de mudar o pai de uma pasta. Se NewParentFolderPublicId
/// for null, a pasta passa a ser raiz.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record MoveFolderCommand(
    long OrganizationId,
    Guid ProjectPublicId, 
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid FolderPublicId, 
    Guid? NewParentFolderPublicId, 
    long ModifierUserId) : ICommand, IProjectScoped;
