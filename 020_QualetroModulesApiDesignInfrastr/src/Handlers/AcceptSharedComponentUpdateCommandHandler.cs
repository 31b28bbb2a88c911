/*
 * Accepts the newest version of a shared schema or shared response on behalf of one API
 * specification's usage record. It resolves the project from the projects database, checks that
 * the specification belongs to that project, then loads the usage and the linked component's
 * current version. The usage is moved to that version and saved. A change event is published
 * afterwards, but only when the usage is tied to a spec version.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.AcceptSharedComponentUpdate;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class AcceptSharedComponentUpdateCommandHandler
    : ICommandHandler<AcceptSharedComponentUpdateCommand, SharedComponentUsageDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public AcceptSharedComponentUpdateCommandHandler(
        ApiDesignDbContext dbContext, 
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
    }

    public async Task<SharedComponentUsageDto> Handle(AcceptSharedComponentUpdateCommand request, CancellationToken cancellationToken)
    {
        // The project is resolved from its public id together with the organization id, so the
        // spec query below can only match specs inside that organization's project.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // Filtering on ProjectId means a spec public id from another project yields not found.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        // Matching on ApiSpecificationId stops a usage belonging to a different spec from being
        // accepted through this spec.
        var usage = await _dbContext.SharedComponentUsages
            .FirstOrDefaultAsync(u => u.PublicId == request.UsagePublicId && u.ApiSpecificationId == spec.Id, cancellationToken);

        if (usage == null)
        {
            throw new NotFoundException("Shared component usage not found.", "USAGE_NOT_FOUND");
        }

        string kind;
        Guid sharedPublicId;
        string sharedName;
        int latestVersion;

        // The schema link is checked first, so if both ids were set only the schema would be used.
        if (usage.SharedSchemaId is { } schemaId)
        {
            // Soft-deleted components are excluded, so accepting an update for a deleted component
            // fails with not found.
            var schema = await _dbContext.SharedSchemas
                .Where(s => s.Id == schemaId && !s.IsDeleted)
                .Select(s => new { s.PublicId, s.Name, s.Version })
                .FirstOrDefaultAsync(cancellationToken);

            if (schema == null)
            {
                throw new NotFoundException("Linked shared schema no longer exists.", "SHARED_SCHEMA_NOT_FOUND");
            }

            kind = "schema";
            sharedPublicId = schema.PublicId;
            sharedName = schema.Name;
            latestVersion = schema.Version;
        }
        else if (usage.SharedResponseId is { } responseId)
        {
            var resp = await _dbContext.SharedResponses
                .Where(r => r.Id == responseId && !r.IsDeleted)
                .Select(r => new { r.PublicId, r.Name, r.Version })
                .FirstOrDefaultAsync(cancellationToken);

            if (resp == null)
            {
                throw new NotFoundException("Linked shared response no longer exists.", "SHARED_RESPONSE_NOT_FOUND");
            }

            kind = "response";
            sharedPublicId = resp.PublicId;
            sharedName = resp.Name;
            latestVersion = resp.Version;
        }
        else
        {
            // A usage with neither link set is reported as a conflict rather than as not found.
            throw new ConflictException("Usage record does not reference a shared schema or response.", "INVALID_USAGE");
        }

        // The version read above is handed to the entity, for example 5 for a usage that was
        // linked at 3.
        usage.AcceptUpdate(latestVersion);
        usage.SetModified(request.UserId);
        
        // The cast to Guid? makes a missing spec version row come back as null instead of
        // Guid.Empty, which suppresses the event below.
        Guid? specVersionPublicId = null;
        if (usage.SpecVersionId != null)
        {
            specVersionPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == usage.SpecVersionId.Value)
                .Select(v => (Guid?)v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // Saving happens before publishing, so the event is not sent when persisting fails.
        await _dbContext.SaveChangesAsync(cancellationToken);

        if (specVersionPublicId != null)
        {
            // Event entity types differ from the kind strings: "response" becomes
            // "responseComponent".
            var entityType = kind == "schema" ? "schema" : "responseComponent";
            // The event carries the spec version, the usage id, the "updated" action and the
            // caller's SignalR connection id.
            await _publisher.Publish(new EntityChangedIntegrationEvent(
                specVersionPublicId.Value,
                entityType,
                usage.PublicId,
                "updated",
                _currentUser.SignalRConnectionId), cancellationToken);
        }

        // LinkedVersion is read after AcceptUpdate, and the source field is always "project".
        return new SharedComponentUsageDto(
            usage.PublicId,
            sharedPublicId,
            sharedName,
            kind,
            "project",
            usage.LinkedVersion,
            latestVersion,
            false,
            usage.LocalOverrideName);
    }
}
