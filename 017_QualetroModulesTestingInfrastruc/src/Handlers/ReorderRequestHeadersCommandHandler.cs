/*
 * Reorders the headers of a test case's request configuration from a list of header public ids and
 * saves the result. The test case, its request config and all of its headers are loaded, and
 * deleted headers are dropped in memory rather than in the query. Each remaining header found in
 * the list takes its list index as its order and is marked as modified by the user.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.ReorderRequestHeaders;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class ReorderRequestHeadersCommandHandler : ICommandHandler<ReorderRequestHeadersCommand>
{
    private readonly TestingDbContext _dbContext;

    public ReorderRequestHeadersCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(ReorderRequestHeadersCommand request, CancellationToken cancellationToken)
    {
        var testCase = await _dbContext.TestCases
            .Include(tc => tc.RequestConfig)
                .ThenInclude(rc => rc!.Headers)
            .FirstOrDefaultAsync(tc => tc.PublicId == request.TestCasePublicId, cancellationToken);

        if (testCase is null)
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");

        if (testCase.RequestConfig is null)
            throw new NotFoundException("Request config not found.", "REQUEST_CONFIG_NOT_FOUND");

        var existing = testCase.RequestConfig.Headers
            .Where(h => !h.IsDeleted)
            .ToDictionary(h => h.PublicId);

        // Unknown or deleted ids are skipped without an error, but the index still advances. So
        // [x, h1, h2] with x unknown gives h1 order 1 and h2 order 2.
        for (var i = 0; i < request.HeaderIds.Count; i++)
        {
            if (existing.TryGetValue(request.HeaderIds[i], out var header))
            {
                header.UpdateOrder(i);
                header.SetModified(request.UserId);
            }
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
