/*
 * Adds one assertion to a test case found by its public id and places it after that test case's
 * current non-deleted assertions. It then saves the assertion and returns the stored values as a
 * DTO. One query loads the test case and its live assertions, and the next order is derived from
 * them. The new entity is created, stamped with the requesting user, added and persisted before
 * the response is built.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.AddAssertion;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class AddAssertionCommandHandler : ICommandHandler<AddAssertionCommand, AssertionDto>
{
    private readonly TestingDbContext _dbContext;

    public AddAssertionCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<AssertionDto> Handle(AddAssertionCommand request, CancellationToken cancellationToken)
    {
        var testCase = await _dbContext.TestCases
            .Include(tc => tc.Assertions.Where(a => !a.IsDeleted))
            .FirstOrDefaultAsync(tc => tc.PublicId == request.TestCasePublicId, cancellationToken);

        if (testCase is null)
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");

        // Only non-deleted assertions are loaded, so deleted ones do not count. Live orders 0, 1
        // and 4 give the new assertion 5, and no live assertions gives -1 + 1 = 0.
        var maxOrder = testCase.Assertions.Any()
            ? testCase.Assertions.Max(a => a.Order)
            : -1;

        var assertion = Assertion.Create(testCase.Id,
            request.Type, request.Operator, request.Target,
            request.ExpectedValue, request.IsEnabled, maxOrder + 1);
        assertion.SetCreated(request.UserId);

        _dbContext.Assertions.Add(assertion);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new AssertionDto(
            assertion.PublicId,
            assertion.Type.ToString(),
            assertion.Operator.ToString(),
            assertion.Target,
            assertion.ExpectedValue,
            assertion.IsEnabled,
            assertion.Order);
    }
}
