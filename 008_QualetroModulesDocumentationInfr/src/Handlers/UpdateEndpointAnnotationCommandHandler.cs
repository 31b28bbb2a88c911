/*
 * Sets the annotation text for one endpoint inside an API spec snapshot of a documentation
 * version. DocMutationResolver first resolves the version from the project, documentation and
 * version public ids, and only the version is kept. The snapshot must then belong to that version
 * and not be soft-deleted. The annotation is then stored on the snapshot entity and saved.
 */
using Qualetro.Modules.Documentation.Application.Commands.UpdateEndpointAnnotation;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class UpdateEndpointAnnotationCommandHandler : ICommandHandler<UpdateEndpointAnnotationCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public UpdateEndpointAnnotationCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(UpdateEndpointAnnotationCommand request, CancellationToken cancellationToken)
    {
        // The documentation half of the returned pair is discarded, because the snapshot lookup
        // needs only the version id.
        var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext, _projectsDbContext,
            request.ProjectPublicId, request.DocumentationPublicId, request.VersionPublicId,
            cancellationToken);

        // Filtering on DocVersionId means a snapshot public id from another version yields
        // SPEC_SNAPSHOT_NOT_FOUND instead of being edited.
        var snapshot = await _dbContext.ApiSpecSnapshots
            .FirstOrDefaultAsync(
                s => s.PublicId == request.SpecSnapshotPublicId
                    && s.DocVersionId == version.Id
                    && !s.IsDeleted,
                cancellationToken);

        if (snapshot is null)
            throw new NotFoundException("Spec snapshot not found.", "SPEC_SNAPSHOT_NOT_FOUND");

        snapshot.SetEndpointAnnotation(request.EndpointId, request.Content);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
