/*
 * Restores a soft-deleted schema within a mutable version of an API specification. Lookups narrow
 * in steps: project within the organization, then specification in that project, version in that
 * specification, and schema in that version, so a match outside that chain is reported as not
 * found. The restore is saved first, then an audit entry is written and an integration event is
 * published.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.RestoreSchema;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class RestoreSchemaCommandHandler : ICommandHandler<RestoreSchemaCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;

    public RestoreSchemaCommandHandler(
        ApiDesignDbContext dbContext, 
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        IAuditTrailService auditTrail,
        ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
    }

    public async Task Handle(RestoreSchemaCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // Only Id and Name are selected. Id scopes the version and schema lookups, and Name is not
        // read later in this method.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, s.Name })
            .FirstOrDefaultAsync(cancellationToken) ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken) ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // An immutable version is rejected with a conflict before the schema is loaded, so nothing
        // changes.
        if (!version.IsMutable)
        {
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }
        // Query filters are bypassed and IsDeleted must be true, so only a deleted schema matches.
        // An active schema with the same public id ends in not found.
        var schema = await _dbContext.Schemas
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(s => s.PublicId == request.SchemaPublicId && s.ApiSpecificationId == spec.Id && s.SpecVersionId == version.Id && s.IsDeleted, cancellationToken);

        if (schema == null)
            throw new NotFoundException("Deleted schema not found.", "SCHEMA_NOT_FOUND");

        schema.Restore();
        // Saving happens before auditing and publishing, so if either of those fails, the restore
        // stays persisted.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Governance & Sync
        await _auditTrail.LogAsync(request.OrganizationId, spec.Id, "Schema", schema.PublicId, "restored", 
            request.RestorerUserId, _currentUser.Name ?? _currentUser.Email, null, null, cancellationToken);

        // The event is keyed by the version's public id and reports the change as "updated", not
        // "restored".
        await _publisher.Publish(new EntityChangedIntegrationEvent(request.VersionPublicId, "schema", schema.PublicId, "updated", _currentUser.SignalRConnectionId), cancellationToken);
    }
}
