/*
 * Loads the HTTP request configuration attached to a test case, together with its headers that are
 * not deleted, and maps it to a detail DTO. A missing test case throws NotFoundException, while a
 * test case with no configuration returns null, so callers can tell the two apart.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Queries.GetRequestConfigByTestCase;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetRequestConfigByTestCaseQueryHandler : IQueryHandler<GetRequestConfigByTestCaseQuery, RequestConfigDetailDto?>
{
    private readonly TestingDbContext _dbContext;

    public GetRequestConfigByTestCaseQueryHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<RequestConfigDetailDto?> Handle(GetRequestConfigByTestCaseQuery request, CancellationToken cancellationToken)
    {
        // The filtered ThenInclude loads only headers whose IsDeleted is false. The null-forgiving
        // operator is there because RequestConfig is nullable.
        var testCase = await _dbContext.TestCases
            .AsNoTracking()
            .Include(tc => tc.RequestConfig)
                .ThenInclude(rc => rc!.Headers.Where(h => !h.IsDeleted))
            .FirstOrDefaultAsync(tc => tc.PublicId == request.TestCasePublicId, cancellationToken);

        if (testCase is null)
        {
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");
        }

        if (testCase.RequestConfig is null)
        {
            return null;
        }

        // Disabled headers stay in the list, with their IsEnabled flag. Sorting happens in memory
        // by ascending Order, so Orders 2, 0, 1 come out as 0, 1, 2, and ties keep the order in
        // which they were loaded.
        var headers = testCase.RequestConfig.Headers
            .OrderBy(h => h.Order)
            .Select(h => new RequestHeaderDto(h.PublicId, h.Name, h.Value, h.IsEnabled, h.Order))
            .ToList();

        // The arguments are positional, so they must follow the DTO constructor's order, in which
        // FollowRedirects, VerifySsl and UrlEncoding come after the timestamps.
        return new RequestConfigDetailDto(
            testCase.RequestConfig.PublicId,
            testCase.RequestConfig.Method,
            testCase.RequestConfig.Url,
            testCase.RequestConfig.Body,
            testCase.RequestConfig.ContentType,
            testCase.RequestConfig.TimeoutMs,
            testCase.RequestConfig.PreRequestScript,
            testCase.RequestConfig.PostResponseScript,
            headers,
            testCase.RequestConfig.CreatedAt,
            testCase.RequestConfig.ModifiedAt,
            testCase.RequestConfig.FollowRedirects,
            testCase.RequestConfig.VerifySsl,
            testCase.RequestConfig.UrlEncoding);
    }
}
