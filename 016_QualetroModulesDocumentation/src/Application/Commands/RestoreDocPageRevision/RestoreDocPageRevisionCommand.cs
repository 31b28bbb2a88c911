using MediatR;
using Qualetro.Modules.Documentation.Application.Queries.GetDocPageDetail;
using Qualetro.Modules.Documentation.Domain.Repositories;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Types;
using System.Text.Json;

namespace Qualetro.Modules.Documentation.Application.Commands.RestoreDocPageRevision
{
    /// <summary>
    /// Restores an earlier revision of a page. Needs write permission and Developer access to the
    /// project. The result is the page's detail.
    /// </summary>
    [RequirePermission("docs:write")]
    [RequireProjectAccess(TeamProjectRole.Developer)]
    public record RestoreDocPageRevisionCommand(
        Guid ProjectPublicId,
        Guid DocumentationPublicId,
        Guid VersionPublicId,
        Guid PagePublicId,
        Guid RevisionPublicId,
        long ModifiedByUserId) : ICommand<DocPageDetailDto>, IProjectScoped;
}
