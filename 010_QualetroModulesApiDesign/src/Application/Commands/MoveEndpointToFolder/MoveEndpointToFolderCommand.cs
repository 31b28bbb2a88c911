using System;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.ApiDesign.Application.Commands.MoveEndpointToFolder;

/// <summary>
/// Representa a solicitação de move de um endpoint para outra pasta (ou para raiz).
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record MoveEndpointToFolderCommand(
    long OrganizationId,
    Guid ProjectPublicId, 
    Guid SpecPublicId,
    Guid EndpointPublicId,
    Guid? FolderPublicId, 
    long ModifierUserId) : ICommand, IProjectScoped;
