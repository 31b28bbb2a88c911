/*
 * Rewrites the display order of a test case's assertions from a caller-supplied list of assertion
 * public ids, then saves. The test case is loaded with only its non-deleted assertions. Every
 * requested id is checked against that set before anything changes. Each assertion then takes its
 * position in the list as its order and is stamped as modified by the requesting user.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.ReorderAssertions;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class ReorderAssertionsCommandHandler : ICommandHandler<ReorderAssertionsCommand>
{
    private readonly TestingDbContext _dbContext;

    public ReorderAssertionsCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(ReorderAssertionsCommand request, CancellationToken cancellationToken)
    {
        var testCase = await _dbContext.TestCases
            .Include(tc => tc.Assertions.Where(a => !a.IsDeleted))
            .FirstOrDefaultAsync(tc => tc.PublicId == request.TestCasePublicId, cancellationToken);

        if (testCase is null)
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");

        var existing = testCase.Assertions.ToDictionary(a => a.PublicId);

        foreach (var assertionId in request.AssertionIds)
        {
            if (!existing.ContainsKey(assertionId))
                throw new ValidationException($"Assertion {assertionId} not found in test case.", "ASSERTION_NOT_IN_TEST_CASE");
        }

        // Order equals list index: ids [c, a] give c order 0 and a order 1. Assertions left out of
        // the list keep their previous order.
        for (var i = 0; i < request.AssertionIds.Count; i++)
        {
            var assertion = existing[request.AssertionIds[i]];
            assertion.UpdateOrder(i);
            assertion.SetModified(request.UserId);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
