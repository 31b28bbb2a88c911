/*
 * Creates a shared response in a project's component library and returns its details. The project
 * is first looked up in the projects context, limited to the caller's organization. The handler
 * then finds that project's non-deleted library in the API design context, or creates one. It
 * rejects a name already used in that library, then saves the response and maps it to a DTO. When
 * the library is new, two separate saves occur, so the library stays stored even if the response
 * insert later fails.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateSharedResponse;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateSharedResponseCommandHandler : ICommandHandler<CreateSharedResponseCommand, SharedResponseDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ILogger<CreateSharedResponseCommandHandler> _logger;

    public CreateSharedResponseCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        ILogger<CreateSharedResponseCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _logger = logger;
    }

    public async Task<SharedResponseDetailDto> Handle(
        CreateSharedResponseCommand request,
        CancellationToken cancellationToken)
    {
        // Matching on both the public id and the organization id makes a project from another
        // organization look not found; only its Id and Name are loaded.
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId
                     && p.OrganizationId == request.OrganizationId)
            .Select(p => new { p.Id, p.Name })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var library = await _dbContext.ComponentLibraries
            .FirstOrDefaultAsync(cl => cl.ProjectId == project.Id && !cl.IsDeleted, cancellationToken);

        if (library == null)
        {
            // The library name comes from the project name, so a project "Billing" gives "Billing
            // Components". It is saved at once, before the name check and the response insert.
            library = ComponentLibrary.CreateForProject(project.Id, $"{project.Name} Components");
            library.SetCreated(request.CreatorUserId);
            _dbContext.ComponentLibraries.Add(library);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        var trimmedName = request.Name.Trim();

        // Soft-deleted responses are ignored here, so a deleted response's name can be reused.
        var exists = await _dbContext.SharedResponses
            .AnyAsync(r => r.ComponentLibraryId == library.Id
                        && r.Name == trimmedName
                        && !r.IsDeleted, cancellationToken);

        if (exists)
        {
            throw new ConflictException(
                $"Shared response '{trimmedName}' already exists in this library.",
                "SHARED_RESPONSE_EXISTS");
        }

        var response = SharedResponse.Create(
            library.Id,
            request.Name,
            request.Description,
            request.ContentType,
            request.SchemaJson,
            request.Headers,
            request.Example);

        response.SetCreated(request.CreatorUserId);
        _dbContext.SharedResponses.Add(response);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Created shared response '{Name}' (PublicId: {PublicId}) in project {ProjectId}",
            response.Name, response.PublicId, project.Id);

        // The 0 is a fixed value for a newly created response, and the byte-array RowVersion is
        // returned as a Base64 string.
        return new SharedResponseDetailDto(
            response.PublicId,
            response.Name,
            response.Description,
            response.ContentType,
            response.SchemaJson,
            response.Headers,
            response.Example,
            response.Version,
            0,
            response.CreatedAt,
            response.ModifiedAt,
            Convert.ToBase64String(response.RowVersion));
    }
}
