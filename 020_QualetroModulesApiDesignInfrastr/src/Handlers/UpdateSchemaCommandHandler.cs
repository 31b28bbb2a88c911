/*
 * Updates a schema inside a mutable API spec version. It resolves the project, spec, version and
 * schema in turn, each lookup scoped by the one before it, then checks the JSON body and the name
 * (name rules only when the name changes) and rejects names already used on the same branch. The
 * change is saved with an optimistic concurrency check against the caller's expected row version.
 * After saving, it writes an audit entry when a field changed, publishes a real-time change event,
 * a lifecycle event and, when the body changed, draft change notifications, and returns the new
 * row version.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateSchema;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateSchemaCommandHandler : ICommandHandler<UpdateSchemaCommand, ConcurrencyResult>
{
    /// <summary>
    /// Accepts identifiers that start with a letter or underscore followed by letters, digits or
    /// underscores: "User_2" matches, "2User" and "User-Id" do not.
    /// </summary>
    private static readonly Regex ValidSchemaNamePattern = new("^[a-zA-Z_][a-zA-Z0-9_]*$", RegexOptions.Compiled);

    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly SchemaDraftChangeNotifier _draftChangeNotifier;
    private readonly ILogger<UpdateSchemaCommandHandler> _logger;

    public UpdateSchemaCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        IAuditTrailService auditTrail,
        ICurrentUserService currentUser,
        SchemaDraftChangeNotifier draftChangeNotifier,
        ILogger<UpdateSchemaCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
        _draftChangeNotifier = draftChangeNotifier;
        _logger = logger;
    }

    public async Task<ConcurrencyResult> Handle(UpdateSchemaCommand request, CancellationToken cancellationToken)
    {
        // The spec query below filters on this project id, so a spec public id from another
        // project is treated as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Resolve spec within project
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, s.Name })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Resolve version within spec
        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // Check if version is mutable
        if (!version.IsMutable)
            throw new ConflictException(
                "Published or deprecated versions cannot be modified.",
                "VERSION_IMMUTABLE");

        // Resolve schema within version, bypassing the Branch query filter
        var schema = await _dbContext.Schemas
            .IgnoreQueryFilters(["Branch"])
            .FirstOrDefaultAsync(s => s.PublicId == request.SchemaPublicId
                && s.ApiSpecificationId == spec.Id
                && s.SpecVersionId == version.Id, cancellationToken);

        if (schema == null)
            throw new NotFoundException("Schema not found.", "SCHEMA_NOT_FOUND");

        // Validate JSON Schema is valid JSON
        try
        {
            // Parsing serves only as a syntax check; a JsonException is rethrown as a
            // ValidationException carrying the parser's message.
            JsonDocument.Parse(request.JsonSchema);
        }
        catch (JsonException ex)
        {
            throw new ValidationException($"Invalid JSON Schema: {ex.Message}", "INVALID_JSON_SCHEMA");
        }

        // Validate name if changing
        var trimmedName = request.Name.Trim();
        // Name rules apply only when the trimmed name differs ordinally from the stored one, so an
        // existing name that breaks the rules can be kept, while a case-only change such as "user"
        // to "User" is validated.
        if (!string.Equals(trimmedName, schema.Name, StringComparison.Ordinal))
        {
            var validationErrors = new List<string>();
            // Both checks run so that every failing rule is reported together under the "Name"
            // key; a 101-character name fails the length rule.
            if (trimmedName.Length > 100)
                validationErrors.Add("Schema name must not exceed 100 characters");
            if (!ValidSchemaNamePattern.IsMatch(trimmedName))
                validationErrors.Add("Schema name must be a valid identifier");

            if (validationErrors.Count > 0)
                throw new ValidationException(new Dictionary<string, string[]> { ["Name"] = validationErrors.ToArray() });
        }

        // Check duplicate name
        var nameExists = await _dbContext.Schemas
            .IgnoreQueryFilters(["Branch"])
            .AnyAsync(s => s.ApiSpecificationId == spec.Id
                && s.SpecVersionId == version.Id
                && s.BranchId == schema.BranchId
                && s.Name == trimmedName
                && s.Id != schema.Id, cancellationToken);

        // The duplicate check runs even when the name is unchanged, and it excludes this schema's
        // own row, so resaving under the current name does not conflict with itself.
        if (nameExists)
            throw new ConflictException(
                $"Schema '{trimmedName}' already exists in this version.",
                "SCHEMA_EXISTS");

        // Snapshot taken before mutation; it feeds the audit diff and gives the draft notifier the
        // previous body.
        var oldValues = new { name = schema.Name, jsonSchema = schema.JsonSchema, description = schema.Description };
        // Overriding the tracked original RowVersion with the client's value makes SaveChanges
        // compare against what the client last read, provided RowVersion is mapped as a
        // concurrency token, so an intervening write makes the save fail instead of being
        // overwritten. It must be set before SaveChanges.
        _dbContext.Entry(schema).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;
        // RefPath is passed back as its current value, so this command never changes it.
        schema.Update(request.Name, request.JsonSchema, request.Description, schema.RefPath);
        schema.SetModified(request.ModifierUserId);
        // Saving comes before any audit or event work, so later steps describe committed data, and
        // a concurrency failure stops the handler before anything is published.
        await _dbContext.SaveChangesAsync(cancellationToken);

        var newValues = new { name = schema.Name, jsonSchema = schema.JsonSchema, description = schema.Description };
        var changedFields = new List<string>();
        // Comparisons are ordinal string inequality, so a description going from null to "" counts
        // as a change.
        if (oldValues.name != newValues.name) changedFields.Add("name");
        if (oldValues.jsonSchema != newValues.jsonSchema) changedFields.Add("jsonSchema");
        if (oldValues.description != newValues.description) changedFields.Add("description");

        // With nothing changed no audit entry is written, but the events below are still
        // published.
        if (changedFields.Count > 0)
        {
            await _auditTrail.LogAsync(request.OrganizationId, spec.Id, "Schema", schema.PublicId, "updated",
                request.ModifierUserId, _currentUser.Name ?? _currentUser.Email, JsonSerializer.Serialize(changedFields),
                JsonSerializer.Serialize(new { before = oldValues, after = newValues }),
                cancellationToken);
        }

        // Publish integration event for real-time updates
        await _publisher.Publish(
            new EntityChangedIntegrationEvent(request.VersionPublicId, "schema", schema.PublicId, "updated", _currentUser.SignalRConnectionId),
            cancellationToken);

        // Publish lifecycle event for webhook dispatch
        try
        {
            // Failures here are logged and swallowed so the already saved update still succeeds;
            // the real-time publish above has no such guard and its exception propagates.
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(
                ApiDesignLifecycleEvent.SchemaUpdated(
                    request.OrganizationId, projectId, request.ProjectPublicId,
                    request.ModifierUserId, actorName,
                    request.SpecPublicId, spec.Name, request.VersionPublicId,
                    schema.PublicId, schema.Name),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish lifecycle event for schema update");
        }

        // Emit draft change events when the schema body changed
        if (changedFields.Contains("jsonSchema"))
        {
            // Runs only when the body text differs, and passes both old and new JSON so the
            // notifier can see the before and after bodies.
            try
            {
                var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
                await _draftChangeNotifier.NotifySchemaModifiedAsync(
                    new SchemaChangeContext(request.OrganizationId, projectId, spec.Id, spec.Name, request.SpecPublicId, version.Id, schema.Id, schema.Name, request.ModifierUserId, actorName, schema.RefPath),
                    oldValues.jsonSchema, schema.JsonSchema, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to publish draft change events for schema {SchemaId}", schema.Id);
            }
        }

        // The refreshed row version is what the caller must send as the expected value on its next
        // update.
        return new ConcurrencyResult(schema.RowVersion);
    }
}
