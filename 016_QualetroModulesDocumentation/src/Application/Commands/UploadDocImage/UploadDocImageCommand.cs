/*
 * Describes an image upload into one documentation set of a project: the file's stream and name,
 * plus the id of the user uploading it.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.UploadDocImage;

[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UploadDocImageCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Stream FileStream,
    string FileName,
    long UserId
) : ICommand<UploadDocImageResult>, IProjectScoped;
