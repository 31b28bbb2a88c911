/*
 * Describes a request to add a page, optionally under a parent folder, to one documentation
 * version of a project; handling it yields a CreateDocPageResult.
 */
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.CreateDocPage;

/// <summary>
/// PageType defaults to Custom and the last three parameters default to null, so callers may omit
/// them.
/// </summary>
[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateDocPageCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    string Title,
    string Content,
    Guid? ParentFolderPublicId,
    long CreatedByUserId,
    DocPageType PageType = DocPageType.Custom,
    string? StructuredContent = null,
    string? Icon = null,
    string? Slug = null) : ICommand<CreateDocPageResult>, IProjectScoped;
