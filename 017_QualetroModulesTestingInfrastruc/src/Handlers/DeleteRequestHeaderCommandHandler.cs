/*
 * Deletes a single request header of a test case by loading the test case with its config and
 * headers, finding the header in memory, calling Delete with the user id and saving.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.DeleteRequestHeader;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class DeleteRequestHeaderCommandHandler : ICommandHandler<DeleteRequestHeaderCommand>
{
    private readonly TestingDbContext _dbContext;

    public DeleteRequestHeaderCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteRequestHeaderCommand request, CancellationToken cancellationToken)
    {
        var testCase = await _dbContext.TestCases
            .Include(tc => tc.RequestConfig)
            .ThenInclude(rc => rc!.Headers)
            .FirstOrDefaultAsync(tc => tc.PublicId == request.TestCasePublicId, cancellationToken);

        if (testCase == null)
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");

        if (testCase.RequestConfig == null)
            throw new NotFoundException("Request config not found.", "REQUEST_CONFIG_NOT_FOUND");

        // Only this test case's headers are searched, so a header id from another test case is not
        // found; headers already flagged IsDeleted are skipped, so a second delete yields
        // HEADER_NOT_FOUND.
        var header = testCase.RequestConfig.Headers
            .FirstOrDefault(h => h.PublicId == request.HeaderPublicId && !h.IsDeleted);

        if (header == null)
            throw new NotFoundException("Header not found.", "HEADER_NOT_FOUND");

        header.Delete(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
