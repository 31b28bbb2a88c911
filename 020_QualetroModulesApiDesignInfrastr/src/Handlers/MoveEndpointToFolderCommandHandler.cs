/*
 * Moves an endpoint of an API specification into a folder, or out of any folder when no folder id
 * is given, inside a project resolved from the organization. Handle resolves the project, then the
 * specification, then the endpoint, scoping each lookup by the previous id. It rejects changes to
 * immutable versions and only accepts a target folder on the endpoint's own branch and version.
 * After saving, it writes an audit entry with the old and new folder names and publishes a change
 * event for the endpoint's version. A move to the folder the endpoint already sits in returns
 * early, with no save, audit or event.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.MoveEndpointToFolder;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class MoveEndpointToFolderCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IAuditTrailService auditTrail,
    ICurrentUserService currentUser,
    IPublisher publisher) : ICommandHandler<MoveEndpointToFolderCommand>
{
    public async Task Handle(MoveEndpointToFolderCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Resolve specification
        var spec = await dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // The branch filter is bypassed so an endpoint on any branch can be found; the
        // specification id check still keeps it inside the resolved specification.
        var endpoint = await dbContext.Endpoints
            .IgnoreQueryFilters(["Branch"])
            .FirstOrDefaultAsync(e => e.PublicId == request.EndpointPublicId && e.ApiSpecificationId == spec.Id, cancellationToken)
            ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

        // Enforce mutability: block move if current version is not mutable
        if (endpoint.SpecVersionId is not null)
        {
            var version = await dbContext.SpecVersions
                .Where(v => v.Id == endpoint.SpecVersionId.Value)
                .Select(v => new { v.IsMutable })
                .FirstOrDefaultAsync(cancellationToken);

            // A version row that can't be found does not block the move; only a found row with
            // IsMutable false does.
            if (version is not null && !version.IsMutable)
            {
                throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
            }
        }

        // Resolve target folder (if specified)
        long? toFolderId = null;
        string? toFolderName = null;

        // With no folder id, toFolderId stays null, which moves the endpoint out of its folder to
        // the top level.
        if (request.FolderPublicId.HasValue)
        {
            var folder = await dbContext.Folders
                .IgnoreQueryFilters(["Branch"])
                .Where(f => f.PublicId == request.FolderPublicId.Value
                         && f.ApiSpecificationId == spec.Id
                         && f.BranchId == endpoint.BranchId
                         && f.SpecVersionId == endpoint.SpecVersionId)
                .Select(f => new { f.Id, f.Name })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Folder not found.", "FOLDER_NOT_FOUND");

            toFolderId = folder.Id;
            toFolderName = folder.Name;
        }

        var fromFolderId = endpoint.FolderId;
        // Example: an endpoint with FolderId null and a request without a folder gives null ==
        // null, so nothing is saved, logged or published.
        if (fromFolderId == toFolderId)
        {
            return;
        }

        // Resolve old folder name for audit
        string? fromFolderName = null;
        if (fromFolderId.HasValue)
        {
            // The name is read before MoveToFolder changes FolderId; if that folder row is
            // missing, FromFolder is null in the audit details.
            fromFolderName = await dbContext.Folders
                .IgnoreQueryFilters(["Branch"])
                .Where(f => f.Id == fromFolderId.Value)
                .Select(f => f.Name)
                .FirstOrDefaultAsync(cancellationToken);
        }

        endpoint.MoveToFolder(toFolderId);
        endpoint.SetModified(request.ModifierUserId);
        // Saving comes before the audit entry and the event, so neither is produced unless the
        // move is stored.
        await dbContext.SaveChangesAsync(cancellationToken);

        // The actor name falls back to the email when the current user has no name.
        await auditTrail.LogAsync(
            organizationId: request.OrganizationId,
            apiSpecificationId: spec.Id,
            entityType: "Endpoint",
            entityPublicId: endpoint.PublicId,
            action: "moved",
            actorUserId: request.ModifierUserId,
            actorUserName: currentUser.Name ?? currentUser.Email,
            changedFields: null,
            details: JsonSerializer.Serialize(new { FromFolder = fromFolderName, ToFolder = toFolderName }),
            cancellationToken: cancellationToken);

        // Notify browser UI that the endpoint was updated
        if (endpoint.SpecVersionId is not null)
        {
            var versionPublicId = await dbContext.SpecVersions
                .Where(v => v.Id == endpoint.SpecVersionId.Value)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);

            // The event is skipped when the version lookup yields Guid.Empty, the default
            // FirstOrDefaultAsync returns for a missing row.
            if (versionPublicId != Guid.Empty)
            {
                await publisher.Publish(new EntityChangedIntegrationEvent(
                    SpecVersionPublicId: versionPublicId,
                    EntityType: "endpoint",
                    EntityPublicId: endpoint.PublicId,
                    ChangeType: "updated",
                    InitiatingConnectionId: currentUser.SignalRConnectionId),
                    cancellationToken);
            }
        }
    }
}
