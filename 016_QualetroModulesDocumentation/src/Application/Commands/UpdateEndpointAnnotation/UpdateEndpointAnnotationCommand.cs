/*
 * Requests new annotation content for one endpoint, identified by EndpointId inside a spec
 * snapshot of a documentation version; returns no value.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.UpdateEndpointAnnotation;

[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateEndpointAnnotationCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid SpecSnapshotPublicId,
    string EndpointId,
    string Content,
    long UserId
) : ICommand, IProjectScoped;
