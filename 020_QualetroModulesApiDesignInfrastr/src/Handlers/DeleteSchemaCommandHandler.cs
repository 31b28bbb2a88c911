/*
 * Deletes one schema from a mutable version of an API specification, then records and announces
 * the deletion. Handle narrows step by step: it resolves the project, then the spec within that
 * project, the version within that spec and the schema within both, throwing not-found or conflict
 * errors on the way. After the entity's Delete call is saved, it writes an audit entry and
 * publishes an integration event, and errors from either still reach the caller. A lifecycle event
 * and a draft-change notification follow, and a failure in either is only logged.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteSchema;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteSchemaCommandHandler : ICommandHandler<DeleteSchemaCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly Services.SchemaDraftChangeNotifier _draftChangeNotifier;
    private readonly ILogger<DeleteSchemaCommandHandler> _logger;

    public DeleteSchemaCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        IAuditTrailService auditTrail,
        ICurrentUserService currentUser,
        Services.SchemaDraftChangeNotifier draftChangeNotifier,
        ILogger<DeleteSchemaCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
        _draftChangeNotifier = draftChangeNotifier;
        _logger = logger;
    }

    public async Task Handle(DeleteSchemaCommand request, CancellationToken cancellationToken)
    {
        // The organization id is passed along with the project public id, and the spec query below
        // filters on the id returned here.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // Only Id and Name are projected, so the spec is a plain anonymous value and is never
        // change-tracked.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, s.Name })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        // The version must belong to the spec found above, so a version id taken from another spec
        // gives VERSION_NOT_FOUND.
        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        // This check runs before the schema lookup, so on an immutable version the caller gets
        // VERSION_IMMUTABLE even when the schema id is unknown.
        if (!version.IsMutable)
        {
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        // Ignore the "Branch" query filter
        var schema = await _dbContext.Schemas
            .IgnoreQueryFilters(new[] { "Branch" })
            .FirstOrDefaultAsync(s => s.PublicId == request.SchemaPublicId && 
                                     s.ApiSpecificationId == spec.Id &&
                                     s.SpecVersionId == version.Id, cancellationToken);

        if (schema == null)
        {
            throw new NotFoundException("Schema not found.", "SCHEMA_NOT_FOUND");
        }

        // Captured before Delete so the audit entry holds the prior values, serialized as
        // {"before":{"Name":...,"Description":...}} with no "after" value.
        var before = new { schema.Name, schema.Description };

        schema.Delete(request.DeleterUserId);
        
        // Saving comes first, so a failed save throws before any audit or event. Once it succeeds,
        // the deletion stays persisted even if the audit or the integration publish below throws.
        await _dbContext.SaveChangesAsync(cancellationToken);

        await _auditTrail.LogAsync(
            request.OrganizationId,
            spec.Id,
            "Schema",
            schema.PublicId,
            "deleted",
            request.DeleterUserId,
            _currentUser.Name ?? _currentUser.Email,
            null,
            JsonSerializer.Serialize(new { before }),
            cancellationToken);

        // The integration event is keyed by the version's public id, and it carries the caller's
        // SignalR connection id along with the entity type and action.
        await _publisher.Publish(
            new EntityChangedIntegrationEvent(
                request.VersionPublicId,
                "schema",
                schema.PublicId,
                "deleted",
                _currentUser.SignalRConnectionId),
            cancellationToken);

        // A failure here is logged and swallowed, so the command still completes and the draft
        // notification below still runs.
        try
        {
            // Unlike the audit call, which may pass null when both name and email are missing,
            // this falls back to "Unknown".
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(
                ApiDesignLifecycleEvent.SchemaDeleted(
                    request.OrganizationId,
                    projectId,
                    request.ProjectPublicId,
                    request.DeleterUserId,
                    actorName,
                    request.SpecPublicId,
                    spec.Name,
                    request.VersionPublicId,
                    schema.PublicId,
                    schema.Name),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish lifecycle event for schema deletion");
        }

        try
        {
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            // The context mixes internal ids for spec, version and schema with the spec's public
            // id, and it carries the schema's RefPath.
            await _draftChangeNotifier.NotifySchemaRemovedAsync(
                new Services.SchemaChangeContext(
                    request.OrganizationId,
                    projectId,
                    spec.Id,
                    spec.Name,
                    request.SpecPublicId,
                    version.Id,
                    schema.Id,
                    schema.Name,
                    request.DeleterUserId,
                    actorName,
                    schema.RefPath),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish draft change events for deleted schema {SchemaId}", schema.Id);
        }
    }
}
