using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Queries.GetContractTestSummary;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Summarises contract coverage for one test suite; soft-deleted suites and test cases are ignored.
/// </summary>
public class GetContractTestSummaryQueryHandler : IQueryHandler<GetContractTestSummaryQuery, ContractTestSummaryDto>
{
    private readonly TestingDbContext _dbContext;

    public GetContractTestSummaryQueryHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<ContractTestSummaryDto> Handle(GetContractTestSummaryQuery request, CancellationToken cancellationToken)
    {
        var suite = await _dbContext.TestSuites
            .AsNoTracking()
            .FirstOrDefaultAsync(
                s => s.PublicId == request.SuitePublicId && !s.IsDeleted,
                cancellationToken);

        if (suite == null) throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");

        // Only the linked endpoint id is loaded, so the counting below runs in memory over one
        // small column.
        var allTestCases = await _dbContext.TestCases
            .AsNoTracking()
            .Where(tc => tc.TestSuiteId == suite.Id && !tc.IsDeleted)
            .Select(tc => new { tc.LinkedEndpointId })
            .ToListAsync(cancellationToken);

        var linkedCount = allTestCases.Count(tc => tc.LinkedEndpointId.HasValue);
        // Counts distinct endpoints, so two cases linked to the same endpoint give linkedCount 2
        // and coveredCount 1.
        var coveredCount = allTestCases
            .Where(tc => tc.LinkedEndpointId.HasValue)
            .Select(tc => tc.LinkedEndpointId!.Value)
            .Distinct()
            .Count();

        // The second and third values are always returned as zero here.
        return new ContractTestSummaryDto(linkedCount, 0, 0, coveredCount);
    }
}
