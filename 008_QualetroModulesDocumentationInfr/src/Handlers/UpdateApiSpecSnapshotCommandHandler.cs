/*
 * Edits one API spec snapshot that belongs to a documentation version. The version is resolved
 * through DocMutationResolver, and the snapshot is then looked up only within that version.
 * Optional flags are applied, and on request the snapshot is refreshed from the published spec in
 * the API design module. Endpoint ordering is seeded only when the snapshot has none. A single
 * save at the end persists every change together.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.Documentation.Application.Commands.UpdateApiSpecSnapshot;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class UpdateApiSpecSnapshotCommandHandler : ICommandHandler<UpdateApiSpecSnapshotCommand>, IRequestHandler<UpdateApiSpecSnapshotCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IApiDesignSpecMetadata _apiDesignModule;

    public UpdateApiSpecSnapshotCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IApiDesignSpecMetadata apiDesignModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task Handle(UpdateApiSpecSnapshotCommand request, CancellationToken cancellationToken)
    {
        // The documentation part of the result is discarded; only the version id is needed to
        // scope the snapshot lookup.
        var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext, _projectsDbContext,
            request.ProjectPublicId, request.DocumentationPublicId, request.VersionPublicId,
            cancellationToken);

        var snapshot = await _dbContext.ApiSpecSnapshots
            .FirstOrDefaultAsync(s => s.PublicId == request.SnapshotPublicId && s.DocVersionId == version.Id && !s.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Spec snapshot not found.", "SPEC_SNAPSHOT_NOT_FOUND");

        // A null flag leaves the current setting unchanged, so callers send only what they want to
        // change.
        if (request.PlaygroundEnabled.HasValue)
            snapshot.SetPlaygroundEnabled(request.PlaygroundEnabled.Value);

        if (request.AutoSyncEnabled.HasValue)
            snapshot.SetAutoSyncEnabled(request.AutoSyncEnabled.Value);

        // Written as == true because the flag is nullable: both null and false skip the refresh.
        if (request.RefreshSnapshot == true)
        {
            // Throwing here happens before the save, so the flag changes above are not persisted
            // either.
            var publishedSnapshot = await _apiDesignModule.GetPublishedSpecSnapshotAsync(snapshot.SourceSpecId, cancellationToken)
                ?? throw new ConflictException("No published version available for this API specification.", "NO_PUBLISHED_VERSION");

            snapshot.UpdateSnapshot(
                publishedSnapshot.VersionId,
                publishedSnapshot.VersionNumber,
                publishedSnapshot.OpenApiSnapshot);

            // An existing order is kept as is. If the module returns an empty or null list, the
            // order stays null and the next refresh tries again.
            if (snapshot.EndpointSortOrders == null)
            {
                var endpointOrdering = await _apiDesignModule.GetEndpointDisplayOrderAsync(publishedSnapshot.VersionId, cancellationToken);
                if (endpointOrdering is { Count: > 0 })
                {
                    // Keys are built from each endpoint's method and path, in the order the module
                    // returned them.
                    snapshot.SetEndpointSortOrders(endpointOrdering
                        .Select(e => EndpointSortKeys.ForEndpoint(e.Method, e.Path))
                        .ToList());
                }
            }
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
