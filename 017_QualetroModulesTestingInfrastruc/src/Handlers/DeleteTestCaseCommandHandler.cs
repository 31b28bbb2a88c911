/*
 * Deletes a test case in the name of the requesting user after looking it up by public id, raising
 * a not-found error when no row matches.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.Testing.Application.Commands.DeleteTestCase;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class DeleteTestCaseCommandHandler : ICommandHandler<DeleteTestCaseCommand>
{
    private readonly TestingDbContext _dbContext;

    public DeleteTestCaseCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteTestCaseCommand request, CancellationToken cancellationToken)
    {
        var testCase = await _dbContext.TestCases
            .FirstOrDefaultAsync(c => c.PublicId == request.TestCasePublicId, cancellationToken);

        // The lookup uses only the public id, with no deleted-flag condition in the query itself.
        if (testCase == null)
        {
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");
        }

        // The change is only tracked here and becomes persistent with the save below.
        testCase.Delete(request.DeleterUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
