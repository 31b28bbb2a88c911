/*
 * Changes the visibility of a published documentation version and, when it goes from public to
 * private, removes any portal deployment of that version. The project, documentation and version
 * are looked up in turn, each scoped by the one before and skipping soft-deleted rows, so a
 * version can only be reached through its own documentation and project. The visibility change is
 * saved first, the undeploy command is then sent through the mediator, and the saved version is
 * returned as a DTO.
 */
using MediatR;
using Qualetro.Modules.Documentation.Application.Commands.UndeployPortalVersion;
using Qualetro.Modules.Documentation.Application.Commands.UpdateDocVersionVisibility;
using Qualetro.Modules.Documentation.Application.Queries.GetDocumentations;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Enums;
using Qualetro.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class UpdateDocVersionVisibilityCommandHandler : ICommandHandler<UpdateDocVersionVisibilityCommand, DocVersionDto>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ISender _sender;

    public UpdateDocVersionVisibilityCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        ISender sender)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _sender = sender;
    }

    public async Task<DocVersionDto> Handle(
        UpdateDocVersionVisibilityCommand request,
        CancellationToken cancellationToken)
    {
        // The project id resolved here scopes the documentation lookup below, so a documentation
        // public id that belongs to another project is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .FirstOrDefaultAsync(
                d => d.PublicId == request.DocumentationPublicId
                    && d.ProjectId == projectId
                    && !d.IsDeleted,
                cancellationToken);

        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // Matching on DocumentationId as well as PublicId stops a version of a different
        // documentation from being changed through this one.
        var version = await _dbContext.DocVersions
            .FirstOrDefaultAsync(
                v => v.PublicId == request.VersionPublicId
                    && v.DocumentationId == documentation.Id
                    && !v.IsDeleted,
                cancellationToken);

        if (version is null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // Only Published versions pass this check; a version in any other status gets a conflict
        // before anything is changed.
        if (version.Status != DocVersionStatus.Published)
            throw new ConflictException("Visibility can only be changed for published versions.",
                "VERSION_NOT_PUBLISHED");

        // The old value is captured before SetVisibility, so the public-to-private check after the
        // save still sees what the version was.
        var previousVisibility = version.Visibility;

        version.SetVisibility(request.Visibility);
        version.SetModified(request.ModifiedByUserId);

        // When the client sends a row version, it replaces the loaded original. If RowVersion is
        // configured as a concurrency token, EF Core then compares against the client's value in
        // the UPDATE, so a stale copy fails the save instead of overwriting a newer change.
        if (request.ExpectedRowVersion is not null)
            _dbContext.Entry(version).Property(v => v.RowVersion).OriginalValue = request.ExpectedRowVersion;

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Unpublish portal deployments when switching public → private
        if (previousVisibility == DocVisibility.Public &&
            request.Visibility == DocVisibility.Private)
        {
            // By this point the visibility is already saved, and this handler does not undo it if
            // the undeploy command throws. The undeploy is sent only when a deployment of this
            // exact version exists; private to public, or an unchanged visibility, sends nothing.
            var hasDeployment = await _dbContext.PortalDeployments
                .AnyAsync(d => d.DocumentationId == documentation.Id
                    && d.DocVersionId == version.Id, cancellationToken);

            if (hasDeployment)
            {
                await _sender.Send(
                    new UndeployPortalVersionCommand(
                        request.ProjectPublicId,
                        request.DocumentationPublicId,
                        request.VersionPublicId,
                        request.ModifiedByUserId),
                    cancellationToken);
            }
        }

        // RowVersion is Base64-encoded so it can travel as text and come back later as the
        // expected row version.
        return new DocVersionDto(
            version.PublicId,
            version.VersionNumber,
            version.Status,
            version.Visibility,
            version.PublishedAt,
            version.CreatedAt,
            Convert.ToBase64String(version.RowVersion));
    }
}
