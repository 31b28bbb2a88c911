/*
 * Creates a schema under a project's API specification version and branch, then records an audit
 * entry and publishes change notifications. Handle walks the parent chain project, specification,
 * version, rejects versions that are not mutable, resolves the branch, checks that the JSON parses
 * and that the trimmed name is not already taken, and only then saves. The audit entry and both
 * events follow the save, so any failure before it leaves nothing stored, audited or published.
 * Only the lifecycle event is best-effort; every other failure propagates to the caller.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateSchema;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateSchemaCommandHandler : ICommandHandler<CreateSchemaCommand, SchemaDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Used only to turn the project's public ID into its internal ID within the organization;
    /// schema data itself lives in the ApiDesign context.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditTrailService _auditTrail;
    private readonly ILogger<CreateSchemaCommandHandler> _logger;

    public CreateSchemaCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        ICurrentUserService currentUser,
        IAuditTrailService auditTrail,
        ILogger<CreateSchemaCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
        _auditTrail = auditTrail;
        _logger = logger;
    }

    public async Task<SchemaDetailDto> Handle(CreateSchemaCommand request, CancellationToken cancellationToken)
    {
        // Resolve project by public ID with organization scoping
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Validate the parent chain: Project -> ApiSpec -> Version
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, s.Name })
            .FirstOrDefaultAsync(cancellationToken);

        // The query also filters by project ID, so a specification that exists under another
        // project gets the same SPEC_NOT_FOUND as one that does not exist.
        if (spec is null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version is null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // This check runs before branch resolution and JSON parsing, so a request against a locked
        // version reports VERSION_IMMUTABLE even when its JSON is also invalid.
        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        var versionId = version.Id;

        // Resolve active branch (version-scoped)
        var branchId = await SpecBranchResolver.ResolveBranchIdAsync(_dbContext, request.BranchPublicId, versionId, spec.Id, cancellationToken);

        // Validate JSON Schema is valid JSON
        try
        {
            // This only proves the text is well-formed JSON, not that it follows JSON Schema
            // rules; for example "[1,2]" passes.
            JsonDocument.Parse(request.JsonSchema);
        }
        catch (JsonException ex)
        {
            throw new ValidationException($"Invalid JSON Schema: {ex.Message}", "INVALID_JSON_SCHEMA");
        }

        // Check name uniqueness within this specific version and branch
        var trimmedName = request.Name.Trim();
        // Turning off the "Branch" filter leaves the explicit BranchId condition in charge, so the
        // check targets exactly the resolved branch.
        var nameExists = await _dbContext.Schemas
            .IgnoreQueryFilters(["Branch"])
            .AnyAsync(s => s.ApiSpecificationId == spec.Id
                        && s.SpecVersionId == versionId
                        && s.BranchId == branchId
                        && s.Name == trimmedName, cancellationToken);
        if (nameExists)
            throw new ConflictException($"Schema '{trimmedName}' already exists in this version.", "SCHEMA_EXISTS");

        var schema = Schema.Create(
            apiSpecificationId: spec.Id,
            name: request.Name,
            jsonSchema: request.JsonSchema,
            description: request.Description,
            specVersionId: versionId,
            branchId: branchId);

        // Creator metadata is set before Add so it is included in the same SaveChanges.
        schema.SetCreated(request.CreatorUserId);
        _dbContext.Schemas.Add(schema);
        // If this save throws, the audit and publish calls below never run.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The previous state is null and the new state holds only the name, e.g. {"Name":"Pet"}.
        // Unlike the lifecycle event below, the actor name has no "Unknown" fallback and can be
        // null.
        await _auditTrail.LogAsync(
            request.OrganizationId,
            spec.Id,
            "Schema",
            schema.PublicId,
            "created",
            request.CreatorUserId,
            _currentUser.Name ?? _currentUser.Email,
            null,
            System.Text.Json.JsonSerializer.Serialize(new { schema.Name }),
            cancellationToken);

        // This event is keyed by the version's public ID and carries the caller's SignalR
        // connection ID. It is outside the try block, so a publish failure reaches the caller even
        // though the schema is already saved.
        await _publisher.Publish(new EntityChangedIntegrationEvent(
                                        request.VersionPublicId,
                                        "schema",
                                        schema.PublicId,
                                        "created",
                                        _currentUser.SignalRConnectionId), cancellationToken);
        // A failure while building or publishing the lifecycle event is only logged; the created
        // schema is still returned.
        try
        {
            var actorName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(ApiDesignLifecycleEvent.SchemaCreated(
                                                       request.OrganizationId,
                                                       projectId,
                                                       request.ProjectPublicId,
                                                       request.CreatorUserId,
                                                       actorName,
                                                       request.SpecPublicId,
                                                       spec.Name,
                                                       request.VersionPublicId,
                                                       schema.PublicId,
                                                       schema.Name), cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish lifecycle event for schema creation");
        }
        // RowVersion is returned as Base64 text so the client can send it back as a concurrency
        // token.
        return new SchemaDetailDto(schema.PublicId, schema.Name, schema.Description, schema.JsonSchema, schema.CreatedAt, schema.ModifiedAt, Convert.ToBase64String(schema.RowVersion));
    }
}
