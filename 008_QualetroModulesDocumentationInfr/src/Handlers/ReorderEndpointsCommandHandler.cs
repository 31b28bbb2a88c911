/*
 * Stores a new endpoint order for one API spec snapshot in a documentation version. The handler
 * gets the version from the shared mutation resolver and finds the snapshot within it. It hands
 * the ordered endpoint ids to the snapshot and saves the result.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.ReorderEndpoints;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class ReorderEndpointsCommandHandler : ICommandHandler<ReorderEndpointsCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly Projects.Infrastructure.Data.ProjectsDbContext _projectsDbContext;

    public ReorderEndpointsCommandHandler(DocumentationDbContext dbContext, Projects.Infrastructure.Data.ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(ReorderEndpointsCommand request, CancellationToken cancellationToken)
    {
        var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext, _projectsDbContext,
            request.ProjectPublicId, request.DocumentationPublicId, request.VersionPublicId,
            cancellationToken);

        // Scoped to the resolved version and to rows that are not deleted, so a snapshot from
        // another version or one already removed is reported as not found.
        var snapshot = await _dbContext.ApiSpecSnapshots
            .FirstOrDefaultAsync(s => s.PublicId == request.SpecSnapshotPublicId && s.DocVersionId == version.Id && !s.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Spec snapshot not found.", "SPEC_SNAPSHOT_NOT_FOUND");

        // The list is passed on in the order the request gives it. How ids become sort values, and
        // what happens to ids that are missing or unknown, is decided inside the snapshot.
        snapshot.SetEndpointSortOrders(request.OrderedEndpointIds);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
