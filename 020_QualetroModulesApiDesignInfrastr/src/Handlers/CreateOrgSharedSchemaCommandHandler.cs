/*
 * Creates a shared JSON schema in an organization's component library and returns its detail DTO.
 * Handle resolves the organization's first non-deleted library, creating and saving one if none
 * exists. It then checks that the schema text parses as JSON and rejects a name already held by a
 * live schema in that library. Only after both checks does it add, save and log the schema.
 * Because the library is saved first, it persists even when the parse or the duplicate check
 * throws.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateOrgSharedSchema;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateOrgSharedSchemaCommandHandler
    : ICommandHandler<CreateOrgSharedSchemaCommand, SharedSchemaDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ILogger<CreateOrgSharedSchemaCommandHandler> _logger;

    public CreateOrgSharedSchemaCommandHandler(
        ApiDesignDbContext dbContext,
        ILogger<CreateOrgSharedSchemaCommandHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<SharedSchemaDetailDto> Handle(
        CreateOrgSharedSchemaCommand request,
        CancellationToken cancellationToken)
    {
        // Get or create the organization's default library
        var library = await _dbContext.ComponentLibraries
            .FirstOrDefaultAsync(l =>
                l.OrganizationId == request.OrganizationId && !l.IsDeleted, cancellationToken);

        // The library gets a fixed name and is saved immediately, so it is stored before its Id is
        // used in the duplicate query and in the new schema.
        if (library == null)
        {
            library = ComponentLibrary.CreateForOrganization(
                request.OrganizationId,
                "Organization Shared Components");

            library.SetCreated(request.CreatorUserId);
            _dbContext.ComponentLibraries.Add(library);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        // Validate JSON schema
        try
        {
            // This only checks that the text is well-formed JSON, not that it is a valid JSON
            // Schema document. A null JsonSchema raises ArgumentNullException, which this catch
            // does not handle.
            JsonDocument.Parse(request.JsonSchema);
        }
        catch (JsonException ex)
        {
            // The parser's message is carried in the error, together with the code
            // INVALID_JSON_SCHEMA.
            throw new ValidationException(
                $"Invalid JSON Schema: {ex.Message}",
                "INVALID_JSON_SCHEMA");
        }

        // Trim throws on a null Name. For example, " Pet " is compared as "Pet" against the names
        // of schemas in this library.
        var trimmedName = request.Name.Trim();

        // Soft-deleted schemas are excluded, so their names can be reused without a conflict.
        if (await _dbContext.SharedSchemas.AnyAsync(s =>
            s.ComponentLibraryId == library.Id &&
            s.Name == trimmedName &&
            !s.IsDeleted, cancellationToken))
        {
            throw new ConflictException(
                $"Shared schema '{trimmedName}' already exists in this library.",
                "SHARED_SCHEMA_EXISTS");
        }

        var schema = SharedSchema.Create(
            library.Id,
            request.Name,
            request.JsonSchema,
            request.Description);

        schema.SetCreated(request.CreatorUserId);

        _dbContext.SharedSchemas.Add(schema);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Created org shared schema '{Name}' (PublicId: {PublicId}) in organization {OrgId}",
            schema.Name, schema.PublicId, request.OrganizationId);

        // The RowVersion bytes are sent as Base64 text. The other values come from the saved
        // entity rather than from the request.
        return new SharedSchemaDetailDto(
            schema.PublicId,
            schema.Name,
            schema.Description,
            schema.JsonSchema,
            schema.Version,
            0, // ReferenceCount — newly created, no references yet
            schema.CreatedAt,
            schema.ModifiedAt,
            Convert.ToBase64String(schema.RowVersion));
    }
}
