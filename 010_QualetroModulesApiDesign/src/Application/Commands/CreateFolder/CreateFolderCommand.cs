/*
 * Carries the input for creating a folder in a spec version and yields a FolderDto, with an
 * optional parent folder reference.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateFolder;

/// <summary>
/// Icon and ParentFolderPublicId are nullable, and BranchPublicId defaults to null so callers may
/// omit it; the attributes declare Editor access and specs:write.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("specs:write")]
public record CreateFolderCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    string Name,
    string? Icon,
    Guid? ParentFolderPublicId,
    long CreatorUserId,
    Guid? BranchPublicId = null) : ICommand<FolderDto>, IProjectScoped;
