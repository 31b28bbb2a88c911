/*
 * Updates one parameter of an endpoint in a project's API specification and returns the
 * parameter's row version after the save. Handle first resolves the project, specification and
 * endpoint through GetEndpointWithVersionAsync. It then refuses edits when the endpoint's spec
 * version is immutable, loads the parameter, rejects a name and location clash, and resolves an
 * optional schema. The change is saved under the caller's expected row version, an audit entry is
 * written only when a tracked field changed, and a change event is published for versioned
 * endpoints. Old values must be captured before Update, and auditing and publishing happen only
 * after the save succeeds.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateParameter;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateParameterCommandHandler : ICommandHandler<UpdateParameterCommand, ConcurrencyResult>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Projects live in a separate context and are read only to turn the project PublicId into its
    /// internal Id.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public UpdateParameterCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IAuditTrailService auditTrail,
        ICurrentUserService currentUser,
        IPublisher publisher)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
        _publisher = publisher;
    }

    public async Task<ConcurrencyResult> Handle(UpdateParameterCommand request, CancellationToken cancellationToken)
    {
        // Each lookup is scoped to its parent, so a valid endpoint id under the wrong project or
        // spec still ends in NotFound.
        var (endpointId, endpointPublicId, apiSpecificationId, specVersionId) = await GetEndpointWithVersionAsync(
            request.ProjectPublicId, request.SpecPublicId, request.EndpointPublicId, cancellationToken);

        // Block updates on immutable versions
        if (specVersionId.HasValue)
        {
            // Only IsMutable is projected. If no version row is found, the check below lets the
            // edit through.
            var version = await _dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => new { v.IsMutable })
                .FirstOrDefaultAsync(cancellationToken);

            if (version != null && !version.IsMutable)
                throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        // The Branch filter is switched off, but the EndpointId condition still ties the lookup to
        // this endpoint, so a parameter of another endpoint gives PARAMETER_NOT_FOUND.
        var parameter = await _dbContext.EndpointParameters
            .IgnoreQueryFilters(["Branch"])
            .FirstOrDefaultAsync(
                p => p.PublicId == request.ParameterPublicId && p.EndpointId == endpointId,
                cancellationToken)
            ?? throw new NotFoundException("Parameter not found.", "PARAMETER_NOT_FOUND");

        // Check for duplicate name+in on a different parameter
        var nameConflict = await _dbContext.EndpointParameters
            .IgnoreQueryFilters(["Branch"])
            .AnyAsync(p => p.EndpointId == endpointId
                        && p.Name == request.Name
                        && p.In == request.In
                        && p.Id != parameter.Id,
                    cancellationToken);

        // The parameter itself is excluded from the check. Saving "limit" in Query on the
        // parameter already named "limit" in Query passes, but a second parameter with that pair
        // conflicts.
        if (nameConflict)
        {
            throw new ConflictException(
                $"Parameter '{request.Name}' in '{request.In}' already exists.",
                "PARAMETER_EXISTS");
        }

        // Resolve schema PublicId → internal Id if provided
        long? resolvedSchemaId = parameter.SchemaId;
        // A null SchemaPublicId keeps the current SchemaId, so this path never clears the schema
        // link.
        if (request.SchemaPublicId.HasValue)
        {
            // The schema must belong to the same specification as the endpoint; a schema from
            // another spec is reported as not found.
            var schema = await _dbContext.Schemas
                .IgnoreQueryFilters(["Branch"])
                .Where(s => s.PublicId == request.SchemaPublicId.Value && s.ApiSpecificationId == apiSpecificationId)
                .Select(s => new { s.Id })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Schema not found.", "SCHEMA_NOT_FOUND");

            resolvedSchemaId = schema.Id;
        }

        // Capture old values for audit trail
        var oldValue = new
        {
            name = parameter.Name,
            @in = parameter.In.ToString(),
            schemaType = parameter.SchemaType.ToString(),
            required = parameter.Required,
            description = parameter.Description,
            schemaFormat = parameter.SchemaFormat,
            example = parameter.Example,
            defaultValue = parameter.DefaultValue,
            isDeprecated = parameter.IsDeprecated,
            schemaId = parameter.SchemaId
        };

        // The version the client last read becomes the original value, so when RowVersion acts as
        // a concurrency token, SaveChanges compares the stored row against it. An edit made in
        // between then fails on save instead of being overwritten.
        _dbContext.Entry(parameter).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;
        parameter.Update(
            name: request.Name,
            location: request.In,
            schemaType: request.SchemaType,
            required: request.Required,
            description: request.Description,
            schemaFormat: request.SchemaFormat,
            example: request.Example,
            defaultValue: request.DefaultValue,
            isDeprecated: request.IsDeprecated,
            schemaId: resolvedSchemaId
        );

        // Sort order changes only when supplied; otherwise the existing position stays.
        if (request.SortOrder.HasValue)
            parameter.UpdateSortOrder(request.SortOrder.Value);

        parameter.SetModified(request.ModifierUserId);
        // If the save throws, no audit entry or event is produced.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Log parameter update to audit trail
        var newValue = new
        {
            name = parameter.Name,
            @in = parameter.In.ToString(),
            schemaType = parameter.SchemaType.ToString(),
            required = parameter.Required,
            description = parameter.Description,
            schemaFormat = parameter.SchemaFormat,
            example = parameter.Example,
            defaultValue = parameter.DefaultValue,
            isDeprecated = parameter.IsDeprecated,
            schemaId = parameter.SchemaId
        };

        // Each field is compared in the same string or value form used for the audit. For example,
        // if only the description went from "Page size" to "Max items", the list is
        // ["description"].
        var changedFields = new List<string>();
        if (oldValue.name != newValue.name) changedFields.Add("name");
        if (oldValue.@in != newValue.@in) changedFields.Add("in");
        if (oldValue.schemaType != newValue.schemaType) changedFields.Add("schemaType");
        if (oldValue.required != newValue.required) changedFields.Add("required");
        if (oldValue.description != newValue.description) changedFields.Add("description");
        if (oldValue.schemaFormat != newValue.schemaFormat) changedFields.Add("schemaFormat");
        if (oldValue.example != newValue.example) changedFields.Add("example");
        if (oldValue.defaultValue != newValue.defaultValue) changedFields.Add("defaultValue");
        if (oldValue.isDeprecated != newValue.isDeprecated) changedFields.Add("isDeprecated");
        if (oldValue.schemaId != newValue.schemaId) changedFields.Add("schemaId");

        // A no-op update writes no audit entry, but it still publishes the event and returns the
        // row version.
        if (changedFields.Count > 0)
        {
            // The entry is filed under the owning endpoint rather than the parameter. The
            // parameter's identity travels in the details JSON through its new name together with
            // both snapshots.
            await _auditTrail.LogAsync(
                organizationId: _currentUser.GetRequiredOrganizationId(),
                apiSpecificationId: apiSpecificationId,
                entityType: "Endpoint",
                entityPublicId: endpointPublicId,
                action: "parameter.updated",
                actorUserId: request.ModifierUserId,
                actorUserName: _currentUser.Name ?? _currentUser.Email,
                changedFields: System.Text.Json.JsonSerializer.Serialize(changedFields),
                details: System.Text.Json.JsonSerializer.Serialize(new { name = newValue.name, oldValue, newValue }),
                cancellationToken: cancellationToken);
        }

        if (specVersionId.HasValue)
        {
            // The version's PublicId is read again here because only its internal Id came from the
            // endpoint lookup.
            var branchPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);

            // A default Guid means the version row was not found, and no event is sent in that
            // case.
            if (branchPublicId != default)
                await _publisher.Publish(new EntityChangedIntegrationEvent(branchPublicId, "endpoint", endpointPublicId, "updated", _currentUser.SignalRConnectionId), cancellationToken);
        }

        // The client sends this value back as ExpectedRowVersion on its next edit.
        return new ConcurrencyResult(parameter.RowVersion);
    }

    /// <summary>
    /// Resolves the project, then the spec within it, then the endpoint within that spec, and
    /// throws NotFound at the first level that is missing.
    /// </summary>
    private async Task<(long Id, Guid PublicId, long ApiSpecificationId, long? SpecVersionId)> GetEndpointWithVersionAsync(
        Guid projectPublicId, Guid specPublicId, Guid endpointPublicId, CancellationToken ct)
    {
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == projectPublicId)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == specPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // The Branch filter is ignored here as well. SpecVersionId stays null for an endpoint not
        // tied to a version, and Handle then skips both the immutability check and the event.
        var result = await _dbContext.Endpoints
            .IgnoreQueryFilters(["Branch"])
            .Where(e => e.PublicId == endpointPublicId && e.ApiSpecificationId == spec.Id)
            .Select(e => new { e.Id, e.PublicId, e.ApiSpecificationId, e.SpecVersionId })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

        return (result.Id, result.PublicId, result.ApiSpecificationId, result.SpecVersionId);
    }
}
