/*
 * Deletes a response extraction found by its public id alone, calling Delete with the requesting
 * user's id and saving; an unknown id gives EXTRACTION_NOT_FOUND.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.DeleteResponseExtraction;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class DeleteResponseExtractionCommandHandler : ICommandHandler<DeleteResponseExtractionCommand>
{
    private readonly TestingDbContext _dbContext;

    public DeleteResponseExtractionCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteResponseExtractionCommand request, CancellationToken cancellationToken)
    {
        // The lookup has no test case or project condition, so any extraction with this public id
        // that the context returns is affected.
        var extraction = await _dbContext.ResponseExtractions
            .FirstOrDefaultAsync(e => e.PublicId == request.ExtractionPublicId, cancellationToken);

        if (extraction == null)
            throw new NotFoundException("Response extraction not found.", "EXTRACTION_NOT_FOUND");

        extraction.Delete(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
