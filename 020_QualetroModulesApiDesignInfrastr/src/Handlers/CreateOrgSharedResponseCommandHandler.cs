/*
 * Creates a shared response in an organization's component library and returns its detail DTO.
 * Handle first finds the organization's first non-deleted library, creating and saving one when
 * none exists. It then rejects a name already used by a live response in that library, adds the
 * new response, saves it, logs it and maps it to the DTO. Because there are two separate saves, a
 * newly created library stays stored even when the duplicate check then throws.
 */
using System.Linq;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateOrgSharedResponse;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateOrgSharedResponseCommandHandler
    : ICommandHandler<CreateOrgSharedResponseCommand, SharedResponseDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ILogger<CreateOrgSharedResponseCommandHandler> _logger;

    public CreateOrgSharedResponseCommandHandler(
        ApiDesignDbContext dbContext,
        ILogger<CreateOrgSharedResponseCommandHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<SharedResponseDetailDto> Handle(
        CreateOrgSharedResponseCommand request,
        CancellationToken cancellationToken)
    {
        // Get or create the organization's default library
        var library = await _dbContext.ComponentLibraries
            .FirstOrDefaultAsync(l =>
                l.OrganizationId == request.OrganizationId && !l.IsDeleted, cancellationToken);

        // No live library exists for the organization, so one is made with a fixed name and saved
        // at once, before the queries below use its Id.
        if (library == null)
        {
            library = ComponentLibrary.CreateForOrganization(
                request.OrganizationId,
                "Organization Shared Components");

            library.SetCreated(request.CreatorUserId);
            _dbContext.ComponentLibraries.Add(library);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        // Trim throws on a null Name. The check below compares the trimmed value, so "  Orders "
        // collides with an existing live "Orders".
        var trimmedName = request.Name.Trim();

        // Only responses in this library with IsDeleted false count, so a soft-deleted response
        // does not block reusing its name.
        if (await _dbContext.SharedResponses.AnyAsync(r =>
            r.ComponentLibraryId == library.Id &&
            r.Name == trimmedName &&
            !r.IsDeleted, cancellationToken))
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

        // The same creator id is stamped on the response as on any library created above.
        response.SetCreated(request.CreatorUserId);

        _dbContext.SharedResponses.Add(response);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Created org shared response '{Name}' (PublicId: {PublicId}) in organization {OrgId}",
            response.Name, response.PublicId, request.OrganizationId);

        // The RowVersion bytes are encoded as a Base64 string for the DTO. The other fields are
        // read back from the saved entity rather than from the request.
        return new SharedResponseDetailDto(
            response.PublicId,
            response.Name,
            response.Description,
            response.ContentType,
            response.SchemaJson,
            response.Headers,
            response.Example,
            response.Version,
            0, // ReferenceCount — newly created, no references yet
            response.CreatedAt,
            response.ModifiedAt,
            Convert.ToBase64String(response.RowVersion));
    }
}
