/*
 * Appends one header to the request config of a test case found by public id, saves it and returns
 * it as a DTO. One query loads the test case, its request config and that config's non-deleted
 * headers. The handler requires both the test case and the config to exist and derives the next
 * header order from the loaded headers. It then creates the header, stamps it with the user, adds
 * it and persists it.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.AddRequestHeader;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class AddRequestHeaderCommandHandler : ICommandHandler<AddRequestHeaderCommand, RequestHeaderDto>
{
    private readonly TestingDbContext _dbContext;

    public AddRequestHeaderCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<RequestHeaderDto> Handle(AddRequestHeaderCommand request, CancellationToken cancellationToken)
    {
        var testCase = await _dbContext.TestCases
            .Include(tc => tc.RequestConfig!)
                .ThenInclude(rc => rc.Headers.Where(h => !h.IsDeleted))
            .FirstOrDefaultAsync(tc => tc.PublicId == request.TestCasePublicId, cancellationToken);

        if (testCase is null)
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");

        // Headers belong to the request config rather than to the test case, so a test case
        // without one cannot take a header and is reported as not found with its own code.
        if (testCase.RequestConfig is null)
            throw new NotFoundException("Request config not found. Create a request config first.", "REQUEST_CONFIG_NOT_FOUND");

        // Only live headers are loaded, so orders 2 and 3 give the new header 4, and no live
        // headers gives 0.
        var maxOrder = testCase.RequestConfig.Headers.Any()
            ? testCase.RequestConfig.Headers.Max(h => h.Order)
            : -1;

        var header = RequestHeader.Create(testCase.RequestConfig.Id,
            request.Name, request.Value, request.IsEnabled, maxOrder + 1);
        header.SetCreated(request.UserId);

        _dbContext.RequestHeaders.Add(header);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new RequestHeaderDto(header.PublicId, header.Name, header.Value, header.IsEnabled, header.Order);
    }
}
