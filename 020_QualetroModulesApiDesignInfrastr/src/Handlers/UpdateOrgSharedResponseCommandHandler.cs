/*
 * Updates one shared response in an organization's component library under optimistic concurrency.
 * Handle finds the first non-deleted library for the organization and loads the live response by
 * public id within it. It rejects a trimmed name that another live response there already uses,
 * then pins the caller's expected row version, applies the changes and saves. The resulting row
 * version is returned for the caller's next update.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgSharedResponse;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateOrgSharedResponseCommandHandler
    : ICommandHandler<UpdateOrgSharedResponseCommand, ConcurrencyResult>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ILogger<UpdateOrgSharedResponseCommandHandler> _logger;

    public UpdateOrgSharedResponseCommandHandler(
        ApiDesignDbContext dbContext,
        ILogger<UpdateOrgSharedResponseCommandHandler> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<ConcurrencyResult> Handle(
        UpdateOrgSharedResponseCommand request,
        CancellationToken cancellationToken)
    {
        // Validate org library belongs to specified org
        var library = await _dbContext.ComponentLibraries
            .Where(l => l.OrganizationId == request.OrganizationId && !l.IsDeleted)
            .Select(l => new { l.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // This also covers an organization whose libraries are all soft-deleted.
        if (library == null)
            throw new NotFoundException("Component library not found.", "LIBRARY_NOT_FOUND");

        // Filtering by library id means a public id from another organization's library is
        // reported as not found instead of being updated.
        var response = await _dbContext.SharedResponses
            .FirstOrDefaultAsync(
                r => r.PublicId == request.SharedResponsePublicId
                     && r.ComponentLibraryId == library.Id
                     && !r.IsDeleted,
                cancellationToken);

        if (response is null)
            throw new NotFoundException("Shared response not found.", "SHARED_RESPONSE_NOT_FOUND");

        // Names are trimmed before the uniqueness check, so "Errors " and "Errors" count as the
        // same name.
        var trimmedName = request.Name.Trim();

        // Check name uniqueness within library (excluding self)
        var exists = await _dbContext.SharedResponses.AnyAsync(
            r => r.ComponentLibraryId == library.Id
                 && r.Name == trimmedName
                 && r.Id != response.Id
                 && !r.IsDeleted,
            cancellationToken);

        if (exists)
            throw new ConflictException(
                $"Shared response '{trimmedName}' already exists in this library.",
                "SHARED_RESPONSE_EXISTS");

        // Optimistic concurrency check
        _dbContext.Entry(response)
            .Property(e => e.RowVersion)
            .OriginalValue = request.ExpectedRowVersion;

        response.Update(
            request.Name, request.Description,
            request.ContentType, request.SchemaJson,
            request.Headers, request.Example);

        response.SetModified(request.ModifierUserId);

        // If RowVersion is a concurrency token, a stored version that differs from
        // ExpectedRowVersion makes this save throw, so nothing is logged or returned.
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Updated org shared response '{Name}' (PublicId: {PublicId}) to version {Version}",
            response.Name, response.PublicId, response.Version);

        // The row version is read after the save, so any version the store generated is the one
        // returned.
        return new ConcurrencyResult(response.RowVersion);
    }
}
