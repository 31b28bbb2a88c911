/*
 * Deletes a test case's request config together with its headers, calling Delete with the user id
 * on each header and then on the config, and saving all of them in one SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.DeleteRequestConfig;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class DeleteRequestConfigCommandHandler : ICommandHandler<DeleteRequestConfigCommand>
{
    private readonly TestingDbContext _dbContext;

    public DeleteRequestConfigCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteRequestConfigCommand request, CancellationToken cancellationToken)
    {
        // Headers are loaded eagerly here so the loop below sees them in the same tracked graph;
        // the ! only quiets the nullable warning inside the include expression.
        var testCase = await _dbContext.TestCases
            .Include(tc => tc.RequestConfig)
            .ThenInclude(rc => rc!.Headers)
            .FirstOrDefaultAsync(tc => tc.PublicId == request.TestCasePublicId, cancellationToken);

        if (testCase == null)
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");

        if (testCase.RequestConfig == null)
            throw new NotFoundException("Request config not found.", "REQUEST_CONFIG_NOT_FOUND");

        // Headers are handled before their config, each with the same user id.
        foreach (var header in testCase.RequestConfig.Headers)
            header.Delete(request.UserId);

        testCase.RequestConfig.Delete(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
