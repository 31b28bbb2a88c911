/*
 * Changes one header on a test case's request configuration. The test case is loaded with its
 * request config and headers, and the matching header is found in memory. It is then updated,
 * stamped with the modifying user and saved. Each missing level (test case, config, header) fails
 * with its own NotFoundException code.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.UpdateRequestHeader;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class UpdateRequestHeaderCommandHandler(
    TestingDbContext dbContext)
    : ICommandHandler<UpdateRequestHeaderCommand>
{
    public async Task Handle(UpdateRequestHeaderCommand request, CancellationToken cancellationToken)
    {
        var testCase = await dbContext.TestCases
            .Include(tc => tc.RequestConfig)
            .ThenInclude(rc => rc!.Headers)
            .FirstOrDefaultAsync(tc => tc.PublicId == request.TestCasePublicId, cancellationToken)
            ?? throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");

        if (testCase.RequestConfig is null)
            throw new NotFoundException("Request config not found.", "REQUEST_CONFIG_NOT_FOUND");

        // The search runs over the Headers collection loaded by the Include chain above.
        // Soft-deleted headers are skipped, so trying to update one reports HEADER_NOT_FOUND.
        var header = testCase.RequestConfig.Headers.FirstOrDefault(h =>
            h.PublicId == request.HeaderPublicId && !h.IsDeleted)
            ?? throw new NotFoundException("Header not found.", "HEADER_NOT_FOUND");

        header.Update(request.Name, request.Value, request.IsEnabled);
        header.SetModified(request.UserId);

        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
