/*
 * Edits one assertion of a test case. The assertion is looked up by its own public id together
 * with its owning case's public id, and Update replaces its fields. The requesting user is stamped
 * as modifier, and a single save then persists both changes.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.UpdateAssertion;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class UpdateAssertionCommandHandler : ICommandHandler<UpdateAssertionCommand>
{
    private readonly TestingDbContext _dbContext;

    public UpdateAssertionCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(UpdateAssertionCommand request, CancellationToken cancellationToken)
    {
        // Because the owning case's public id must also match, an assertion id paired with the
        // wrong case is treated as not found.
        var assertion = await _dbContext.Assertions.FirstOrDefaultAsync(
            a => a.PublicId == request.AssertionPublicId && a.TestCase.PublicId == request.TestCasePublicId,
            cancellationToken);
        if (assertion is null)
        {
            throw new NotFoundException("Assertion not found.", "ASSERTION_NOT_FOUND");
        }

        assertion.Update(
            request.Type,
            request.Operator,
            request.Target,
            request.ExpectedValue,
            request.IsEnabled);
        assertion.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
