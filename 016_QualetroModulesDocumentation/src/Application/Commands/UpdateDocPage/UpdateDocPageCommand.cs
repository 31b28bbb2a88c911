/*
 * Describes a request to change one documentation page, found by four public ids, whose result
 * type is the page detail DTO.
 */
using Qualetro.Modules.Documentation.Application.Queries.GetDocPageDetail;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.UpdateDocPage;

/// <summary>
/// Declares both the docs:write permission and the project Editor role; the five trailing optional
/// fields default to null when omitted.
/// </summary>
[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateDocPageCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid PagePublicId,
    string Title,
    string Content,
    long ModifiedByUserId,
    string? StructuredContent = null,
    string? Icon = null,
    byte[]? ExpectedRowVersion = null,
    string? Slug = null) : ICommand<DocPageDetailDto>, IProjectScoped;
