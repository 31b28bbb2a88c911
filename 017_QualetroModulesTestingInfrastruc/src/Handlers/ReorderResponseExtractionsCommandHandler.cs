/*
 * Sets the order of a test case's response extractions to match a caller's list of extraction
 * public ids, then persists it. Only non-deleted extractions are loaded with the test case. The
 * whole list is validated first, so an id outside that set throws before any extraction changes
 * and nothing is saved.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.ReorderResponseExtractions;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class ReorderResponseExtractionsCommandHandler : ICommandHandler<ReorderResponseExtractionsCommand>
{
    private readonly TestingDbContext _dbContext;

    public ReorderResponseExtractionsCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(ReorderResponseExtractionsCommand request, CancellationToken cancellationToken)
    {
        var testCase = await _dbContext.TestCases
            .Include(tc => tc.ResponseExtractions.Where(e => !e.IsDeleted))
            .FirstOrDefaultAsync(tc => tc.PublicId == request.TestCasePublicId, cancellationToken);

        if (testCase is null)
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");

        var existing = testCase.ResponseExtractions.ToDictionary(e => e.PublicId);

        foreach (var id in request.ExtractionIds)
        {
            if (!existing.ContainsKey(id))
                throw new ValidationException($"Extraction {id} does not belong to this test case.");
        }

        // Each extraction's order is its index in the request list. If an id repeats, its later
        // index is the one kept, and extractions not listed stay as they were.
        for (var i = 0; i < request.ExtractionIds.Count; i++)
        {
            var extraction = existing[request.ExtractionIds[i]];
            extraction.UpdateOrder(i);
            extraction.SetModified(request.UserId);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
