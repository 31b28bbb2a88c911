/*
 * Updates a shared schema in an organization's component library, guarding against lost updates
 * with a row version. The handler finds the organization's live library, then the schema by public
 * id inside that library. It checks that the new body parses as JSON and that no other live schema
 * in the library has the trimmed name. Finally it saves using the caller's expected row version
 * and returns the new one.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgSharedSchema;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateOrgSharedSchemaCommandHandler : ICommandHandler<UpdateOrgSharedSchemaCommand, ConcurrencyResult>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ILogger<UpdateOrgSharedSchemaCommandHandler> _logger;

    public UpdateOrgSharedSchemaCommandHandler(ApiDesignDbContext dbContext, ILogger<UpdateOrgSharedSchemaCommandHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<ConcurrencyResult> Handle(UpdateOrgSharedSchemaCommand request, CancellationToken cancellationToken)
    {
        // Only the library Id is projected, since it is used just to scope the schema lookup and
        // the duplicate check.
        var library = await _dbContext.ComponentLibraries
            .Where(l => l.OrganizationId == request.OrganizationId && !l.IsDeleted)
            .Select(l => new { l.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (library == null)
            throw new NotFoundException("Component library not found.", "LIBRARY_NOT_FOUND");

        // Matching on ComponentLibraryId as well as PublicId means a schema from another
        // organization's library is reported as not found.
        var schema = await _dbContext.SharedSchemas
            .FirstOrDefaultAsync(s =>
                s.PublicId == request.SharedSchemaPublicId &&
                s.ComponentLibraryId == library.Id &&
                !s.IsDeleted, cancellationToken);

        if (schema == null)
            throw new NotFoundException("Shared schema not found.", "SHARED_SCHEMA_NOT_FOUND");

        // Validate JSON Schema
        try
        {
            // Only well-formed JSON is checked; the parsed document is discarded and the content
            // is not tested against any JSON Schema rules.
            JsonDocument.Parse(request.JsonSchema);
        }
        catch (JsonException ex)
        {
            throw new ValidationException($"Invalid JSON Schema: {ex.Message}", "INVALID_JSON_SCHEMA");
        }

        // The duplicate check compares the trimmed name, so ' Orders ' collides with an existing
        // 'Orders'.
        var trimmedName = request.Name.Trim();

        // Check for duplicate schema name (exclude current)
        var isDuplicate = await _dbContext.SharedSchemas
            .AnyAsync(s =>
                s.ComponentLibraryId == library.Id &&
                s.Name == trimmedName &&
                s.Id != schema.Id &&
                !s.IsDeleted, cancellationToken);

        if (isDuplicate)
            throw new ConflictException($"Shared schema '{trimmedName}' already exists in this library.", "SHARED_SCHEMA_EXISTS");

        // Replacing the loaded RowVersion with the caller's value makes the save compare against
        // what the client last read, so a stale version fails in SaveChangesAsync instead of
        // overwriting a newer edit.
        _dbContext.Entry(schema).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;
        schema.Update(request.Name, request.JsonSchema, request.Description);
        schema.SetModified(request.ModifierUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Updated org shared schema '{Name}' (PublicId: {PublicId}) to version {Version}",
            schema.Name, schema.PublicId, schema.Version);

        // The caller sends this post-save RowVersion as the expected version on its next update.
        return new ConcurrencyResult(schema.RowVersion);
    }
}
