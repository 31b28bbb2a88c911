/*
 * Stores a new tag order for one API spec snapshot in a documentation version. The handler gets
 * the version from the shared mutation resolver and finds the snapshot within it. It passes the
 * ordered tag names to the snapshot and saves.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.ReorderTags;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class ReorderTagsCommandHandler : ICommandHandler<ReorderTagsCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly Projects.Infrastructure.Data.ProjectsDbContext _projectsDbContext;

    public ReorderTagsCommandHandler(DocumentationDbContext dbContext, Projects.Infrastructure.Data.ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(ReorderTagsCommand request, CancellationToken cancellationToken)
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

        // Tags are identified by name rather than by id. The list is passed on as given, and the
        // snapshot decides how names become sort orders.
        snapshot.SetTagSortOrders(request.OrderedTagNames);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
