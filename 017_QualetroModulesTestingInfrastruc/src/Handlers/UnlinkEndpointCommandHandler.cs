/*
 * Removes the endpoint link from a test case. It finds the case by public id, skipping
 * soft-deleted ones, lets UnlinkEndpoint change the entity, and then saves.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.UnlinkEndpoint;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class UnlinkEndpointCommandHandler : ICommandHandler<UnlinkEndpointCommand>
{
    private readonly TestingDbContext _dbContext;

    public UnlinkEndpointCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(UnlinkEndpointCommand request, CancellationToken cancellationToken)
    {
        var testCase = await _dbContext.TestCases.FirstOrDefaultAsync(
            tc => tc.PublicId == request.TestCasePublicId && !tc.IsDeleted, cancellationToken);
        // A missing or soft-deleted case raises NotFoundException with code TEST_CASE_NOT_FOUND
        // before anything is changed or saved.
        if (testCase is null)
        {
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");
        }

        testCase.UnlinkEndpoint();
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
