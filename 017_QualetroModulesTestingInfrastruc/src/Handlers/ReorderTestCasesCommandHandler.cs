/*
 * Reassigns the order of the test cases in a suite from the sequence of ids in the request, saving
 * all changes together. The suite and its cases are loaded by public id, with no deleted filter on
 * either. Each listed id receives its zero-based position, so [C, A] gives C 0 and A 1. An id that
 * does not belong to the suite throws before the save.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.ReorderTestCases;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class ReorderTestCasesCommandHandler : ICommandHandler<ReorderTestCasesCommand>
{
    private readonly TestingDbContext _dbContext;

    public ReorderTestCasesCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(ReorderTestCasesCommand request, CancellationToken cancellationToken)
    {
        var suite = await _dbContext.TestSuites
            .Include(s => s.TestCases)
            .FirstOrDefaultAsync(s => s.PublicId == request.TestSuitePublicId, cancellationToken);

        if (suite is null)
        {
            throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");
        }

        var casesById = suite.TestCases.ToDictionary(c => c.PublicId);

        for (var i = 0; i < request.TestCaseIds.Count; i++)
        {
            var caseId = request.TestCaseIds[i];
            if (!casesById.TryGetValue(caseId, out var testCase))
            {
                throw new NotFoundException($"Test case {caseId} not found in suite.", "TEST_CASE_NOT_IN_SUITE");
            }

            testCase.UpdateOrder(i);
            // Cases missing from the list keep their existing order values, and a repeated id
            // keeps the last index it was given.
            testCase.SetModified(request.ModifierUserId);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
