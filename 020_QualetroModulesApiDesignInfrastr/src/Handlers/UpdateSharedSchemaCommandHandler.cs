/*
 * Updates a shared schema inside a project's component library. The handler resolves the project,
 * finds its non-deleted library and then the schema within it, and rejects either one with a
 * not-found error when it is missing. Before applying any change, it checks that the JSON text
 * parses and that the trimmed name is unique among the library's live schemas. The caller's
 * expected RowVersion guards the save, and the RowVersion after saving is returned.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateSharedSchema;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateSharedSchemaCommandHandler : ICommandHandler<UpdateSharedSchemaCommand, ConcurrencyResult>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ILogger<UpdateSharedSchemaCommandHandler> _logger;

    public UpdateSharedSchemaCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        ILogger<UpdateSharedSchemaCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _logger = logger;
    }

    public async Task<ConcurrencyResult> Handle(UpdateSharedSchemaCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the library's Id is loaded, since it serves just to scope the schema queries; the
        // first non-deleted library of the project is used.
        var library = await _dbContext.ComponentLibraries
            .Where(cl => cl.ProjectId == projectId && !cl.IsDeleted)
            .Select(cl => new { cl.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (library == null)
            throw new NotFoundException("Component library not found.", "LIBRARY_NOT_FOUND");

        // The schema must belong to that library, so a public id from another library is reported
        // as not found.
        var schema = await _dbContext.SharedSchemas
            .FirstOrDefaultAsync(s =>
                s.PublicId == request.SharedSchemaPublicId &&
                s.ComponentLibraryId == library.Id &&
                !s.IsDeleted,
                cancellationToken);

        if (schema == null)
            throw new NotFoundException("Shared schema not found.", "SHARED_SCHEMA_NOT_FOUND");

        // Validate JSON
        try
        {
            // Parsing only checks that the text is well-formed JSON; the document is discarded and
            // no JSON Schema rules are applied.
            JsonDocument.Parse(request.JsonSchema);
        }
        catch (JsonException ex)
        {
            throw new ValidationException($"Invalid JSON Schema: {ex.Message}", "INVALID_JSON_SCHEMA");
        }

        // Names are compared after trimming, so " Pet " clashes with an existing "Pet", while the
        // schema's own row is excluded so keeping its current name passes.
        var trimmedName = request.Name.Trim();

        // Check for duplicate name (excluding self)
        var duplicateExists = await _dbContext.SharedSchemas
            .AnyAsync(s =>
                s.ComponentLibraryId == library.Id &&
                s.Name == trimmedName &&
                s.Id != schema.Id &&
                !s.IsDeleted,
                cancellationToken);

        if (duplicateExists)
            throw new ConflictException($"Shared schema '{trimmedName}' already exists in this library.", "SHARED_SCHEMA_EXISTS");

        // Set original RowVersion for optimistic concurrency
        _dbContext.Entry(schema).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        // The expected RowVersion set above makes EF Core compare against the version the caller
        // read, not the one just loaded, so a schema changed in between is not silently
        // overwritten.
        schema.Update(request.Name, request.JsonSchema, request.Description);
        schema.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Updated shared schema '{Name}' (PublicId: {PublicId}) to version {Version}", schema.Name, schema.PublicId, schema.Version);

        // The RowVersion read after the save is returned so the caller can send it with its next
        // update.
        return new ConcurrencyResult(schema.RowVersion);
    }
}
