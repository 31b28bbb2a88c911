/*
 * Creates a shared JSON schema inside a project's component library and returns its details. The
 * handler first looks up the project within the requesting organization. It then finds the
 * project's non-deleted library, or creates and saves one. Next it checks that the schema text
 * parses as JSON and rejects a name already used by a live schema in that library. Finally it
 * saves the new schema. Project data is only read from the projects context, while library and
 * schema writes go through the ApiDesign context in separate saves.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateSharedSchema;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Handler for creating a shared schema.
/// </summary>
public class CreateSharedSchemaCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    ILogger<CreateSharedSchemaCommandHandler> logger
) : ICommandHandler<CreateSharedSchemaCommand, SharedSchemaDetailDto>
{
    public async Task<SharedSchemaDetailDto> Handle(
        CreateSharedSchemaCommand request,
        CancellationToken cancellationToken
    )
    {
        // Resolve project by PublicId
        var project = await projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId && p.OrganizationId == request.OrganizationId)
            .Select(p => new { p.Id, p.Name })
            .FirstOrDefaultAsync(cancellationToken);
        // The query also filters by organization, so a project that exists under another
        // organization is reported as not found.
        if (project == null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        // Find or auto-create component library for this project
        var library = await dbContext.ComponentLibraries
            .FirstOrDefaultAsync(cl => cl.ProjectId == project.Id && !cl.IsDeleted, cancellationToken);

        if (library == null)
        {
            // The library name comes from the project name, so a project named "Billing" gets a
            // library named "Billing Components".
            library = ComponentLibrary.CreateForProject(project.Id, $"{project.Name} Components");
            library.SetCreated(request.CreatorUserId);
            dbContext.ComponentLibraries.Add(library);
            // This save happens before the JSON and name checks, so a request they reject still
            // leaves the new library stored.
            await dbContext.SaveChangesAsync(cancellationToken);
        }

        // Validate JSON Schema is parseable
        try
        {
            // This checks only that the text is well-formed JSON, and the parsed document is
            // discarded.
            JsonDocument.Parse(request.JsonSchema);
        }
        catch (JsonException ex)
        {
            throw new ValidationException($"Invalid JSON Schema: {ex.Message}", "INVALID_JSON_SCHEMA");
        }

        // The duplicate check uses this trimmed form, so "  Address " matches an existing
        // "Address". However, SharedSchema.Create below receives request.Name as given.
        var trimmedName = request.Name.Trim();

        // Check name uniqueness
        var exists = await dbContext.SharedSchemas
            .AnyAsync(
                s => s.ComponentLibraryId == library.Id
                     && s.Name == trimmedName
                     && !s.IsDeleted,
                cancellationToken
            );
        if (exists)
        {
            throw new ConflictException($"Shared schema '{trimmedName}' already exists in this library.", "SHARED_SCHEMA_EXISTS");
        }

        // Create shared schema
        var schema = SharedSchema.Create(
            library.Id,
            request.Name,
            request.JsonSchema,
            request.Description
        );
        schema.SetCreated(request.CreatorUserId);
        dbContext.SharedSchemas.Add(schema);
        await dbContext.SaveChangesAsync(cancellationToken);

        logger.LogInformation(
            "Created shared schema '{Name}' (PublicId: {PublicId}) in project {ProjectId}",
            schema.Name,
            schema.PublicId,
            project.Id
        );

        // The RowVersion bytes are Base64-encoded so the DTO carries them as text.
        return new SharedSchemaDetailDto(
            schema.PublicId,
            schema.Name,
            schema.Description,
            schema.JsonSchema,
            schema.Version,
            0,
            schema.CreatedAt,
            schema.ModifiedAt,
            Convert.ToBase64String(schema.RowVersion)
        );
    }
}
