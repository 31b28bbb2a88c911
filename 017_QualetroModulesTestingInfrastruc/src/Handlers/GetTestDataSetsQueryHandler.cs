/*
 * Lists one page of a test suite's non-deleted data sets, ordered by name, together with the total
 * number of matching sets. The suite is first resolved by its public id to its internal key, and a
 * missing or soft-deleted suite raises NotFoundException. Each item reports only column and row
 * counts, which are found by deserializing the stored JSON in memory after the page is loaded.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Queries.GetTestDataSets;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetTestDataSetsQueryHandler : IQueryHandler<GetTestDataSetsQuery, TestDataSetListDto>
{
    private readonly TestingDbContext _dbContext;

    public GetTestDataSetsQueryHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<TestDataSetListDto> Handle(GetTestDataSetsQuery request, CancellationToken cancellationToken)
    {
        var testSuite = await _dbContext.TestSuites
            .AsNoTracking()
            .Where(s => s.PublicId == request.TestSuitePublicId && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");

        var query = _dbContext.TestDataSets
            .AsNoTracking()
            .Where(d => d.TestSuiteId == testSuite.Id && !d.IsDeleted)
            .OrderBy(d => d.Name);

        // The count runs on the unpaged query, so totalCount covers every matching set and not
        // just this page; for example, 25 sets with Skip 20 and Take 10 give 5 items and a total
        // of 25.
        var totalCount = await query.CountAsync(cancellationToken);

        var items = await query
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(d => new { d.PublicId, d.Name, d.Description, d.ColumnsJson, d.RowsJson, d.CreatedAt, d.ModifiedAt })
            .ToListAsync(cancellationToken);

        return new TestDataSetListDto(
            items.Select(d =>
            {
                var columns = JsonSerializer.Deserialize<string[]>(d.ColumnsJson) ?? [];
                var rows = JsonSerializer.Deserialize<string[][]>(d.RowsJson) ?? [];
                return new TestDataSetDto(d.PublicId, d.Name, d.Description, columns.Length, rows.Length, d.CreatedAt, d.ModifiedAt);
            }).ToList(),
            totalCount);
    }
}
