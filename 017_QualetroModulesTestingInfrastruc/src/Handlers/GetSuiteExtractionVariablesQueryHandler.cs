/*
 * Answers a query for the response-extraction variables of one test suite, looked up by its public
 * id. It loads the suite without change tracking and throws a not-found error when the suite is
 * missing or soft-deleted. One database query then flattens the non-deleted extractions of the
 * suite's non-deleted test cases into rows. Sorting and DTO mapping happen in memory: rows are
 * ordered by case order, then by extraction order, and the source enum name is converted to camel
 * case.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Queries.GetSuiteExtractionVariables;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text.Json;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetSuiteExtractionVariablesQueryHandler : IQueryHandler<GetSuiteExtractionVariablesQuery, IReadOnlyList<SuiteExtractionVariableDto>>
{
    private readonly TestingDbContext _dbContext;

    public GetSuiteExtractionVariablesQueryHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<SuiteExtractionVariableDto>> Handle(
        GetSuiteExtractionVariablesQuery request,
        CancellationToken cancellationToken)
    {
        var suite = await _dbContext.TestSuites
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.PublicId == request.TestSuitePublicId && !s.IsDeleted, cancellationToken);

        // Soft-deleted suites are treated as missing, so callers get the same error code in either
        // case.
        if (suite == null)
            throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");

        // Pull all extractions from every test case in the suite.
        var rows = await _dbContext.TestCases
            .AsNoTracking()
            .Where(tc => tc.TestSuiteId == suite.Id && !tc.IsDeleted)
            .SelectMany(tc => tc.ResponseExtractions.Where(e => !e.IsDeleted),
                (tc, e) => new
                {
                    e.VariableName,
                    e.Source,
                    e.JsonPath,
                    e.HeaderName,
                    e.Order,
                    CaseOrder = tc.Order,
                    CaseName = tc.Name,
                })
            .ToListAsync(cancellationToken);

        // Sorting after materialising keeps the database query simple. For example, a case with
        // order 1 and extraction order 2 comes before a case with order 2 and extraction order 0.
        return rows
            .OrderBy(r => r.CaseOrder).ThenBy(r => r.Order)
            .Select(r => new SuiteExtractionVariableDto(
                r.VariableName,
                JsonNamingPolicy.CamelCase.ConvertName(r.Source.ToString()),
                r.JsonPath,
                r.HeaderName,
                r.CaseOrder,
                r.CaseName))
            .ToList();
    }
}
