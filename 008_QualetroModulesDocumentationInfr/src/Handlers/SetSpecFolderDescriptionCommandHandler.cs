/*
 * Stores a description for one folder path inside an API spec snapshot. DocMutationResolver takes
 * the project, documentation and version public ids and resolves the version. The snapshot is then
 * looked up only within that version, so a snapshot id that belongs to another version is reported
 * as not found.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.SetSpecFolderDescription;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class SetSpecFolderDescriptionCommandHandler : ICommandHandler<SetSpecFolderDescriptionCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public SetSpecFolderDescriptionCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(SetSpecFolderDescriptionCommand request, CancellationToken cancellationToken)
    {
        // Only the version is needed here, so the other element of the resolver's tuple is
        // discarded.
        var (_, version) = await DocMutationResolver.ResolveMutableVersionAsync(
            _dbContext,
            _projectsDbContext,
            request.ProjectPublicId,
            request.DocumentationPublicId,
            request.VersionPublicId,
            cancellationToken);

        var snapshot = await _dbContext.ApiSpecSnapshots
            .FirstOrDefaultAsync(s =>
                    s.PublicId == request.SpecSnapshotPublicId &&
                    s.DocVersionId == version.Id &&
                    !s.IsDeleted,
                cancellationToken);

        if (snapshot == null)
        {
            throw new NotFoundException("Spec snapshot not found.", "SPEC_SNAPSHOT_NOT_FOUND");
        }

        // The folder path and description are passed through unchanged, and how they are stored is
        // left to the snapshot entity. The single save below persists the change.
        snapshot.SetFolderDescription(request.FolderPath, request.Description);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
