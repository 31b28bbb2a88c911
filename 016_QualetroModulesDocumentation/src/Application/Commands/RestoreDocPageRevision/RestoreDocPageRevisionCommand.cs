using MediatR;
using Qualetro.Modules.Documentation.Application.Queries.GetDocPageDetail;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using System.Text.Json;

namespace Qualetro.Modules.Documentation.Application.Commands.RestoreDocPageRevision
{
    /// <summary>
    /// Restores an earlier revision of a page. Needs write permission and Editor access to the
    /// project. The result is the page's detail.
    /// </summary>
    [RequirePermission("docs:write")]
    [RequireProjectAccess(TeamProjectRole.Editor)]
    public record RestoreDocPageRevisionCommand(
        Guid ProjectPublicId,
        Guid DocumentationPublicId,
        Guid VersionPublicId,
        Guid PagePublicId,
        Guid RevisionPublicId,
        long ModifiedByUserId) : ICommand<DocPageDetailDto>, IProjectScoped;
}
