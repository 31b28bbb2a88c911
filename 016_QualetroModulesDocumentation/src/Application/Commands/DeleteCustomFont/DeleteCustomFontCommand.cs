/*
 * Describes a request to remove a documentation's custom font, with IsCodeFont selecting whether
 * the code font is the one removed.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.DeleteCustomFont;

[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record DeleteCustomFontCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    bool IsCodeFont,
    long UserId
) : ICommand, IProjectScoped;
