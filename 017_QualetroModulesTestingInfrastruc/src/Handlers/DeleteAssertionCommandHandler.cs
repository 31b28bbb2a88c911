/*
 * Handles a delete-assertion command. It finds the assertion by its own public id and by its test
 * case's public id, rejects a missing or an already-deleted assertion with different NotFound
 * codes, then calls Delete with the requesting user's id and saves.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.DeleteAssertion;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class DeleteAssertionCommandHandler : ICommandHandler<DeleteAssertionCommand>
{
    private readonly TestingDbContext _dbContext;

    public DeleteAssertionCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteAssertionCommand request, CancellationToken cancellationToken)
    {
        // IgnoreQueryFilters bypasses any global filters on Assertions, so a row they would hide
        // still loads and the IsDeleted check below can report ASSERTION_ALREADY_DELETED.
        var e = await _dbContext.Assertions
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(a => a.PublicId == request.AssertionPublicId
                                      && a.TestCase.PublicId == request.TestCasePublicId, cancellationToken);

        if (e == null)
            throw new NotFoundException("Assertion not found.", "ASSERTION_NOT_FOUND");
        if (e.IsDeleted)
            throw new NotFoundException("Assertion has already been deleted.", "ASSERTION_ALREADY_DELETED");

        e.Delete(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
