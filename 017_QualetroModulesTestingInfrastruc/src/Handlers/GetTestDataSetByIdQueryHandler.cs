/*
 * Loads one non-deleted test data set by its public id without change tracking and returns its
 * full detail, turning the stored JSON column names and row cells into arrays. A missing or
 * soft-deleted set raises NotFoundException with the code DATA_SET_NOT_FOUND.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Queries.GetTestDataSetById;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetTestDataSetByIdQueryHandler : IQueryHandler<GetTestDataSetByIdQuery, TestDataSetDetailDto>
{
    private readonly TestingDbContext _dbContext;

    public GetTestDataSetByIdQueryHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<TestDataSetDetailDto> Handle(GetTestDataSetByIdQuery request, CancellationToken cancellationToken)
    {
        var dataSet = await _dbContext.TestDataSets
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.PublicId == request.TestDataSetPublicId && !d.IsDeleted, cancellationToken);

        if (dataSet is null)
            throw new NotFoundException("Test data set not found.", "DATA_SET_NOT_FOUND");

        // A stored JSON literal null deserializes to null, so both arrays fall back to empty here,
        // while malformed JSON throws a JsonException instead.
        var columns = JsonSerializer.Deserialize<string[]>(dataSet.ColumnsJson) ?? [];
        var rows = JsonSerializer.Deserialize<string[][]>(dataSet.RowsJson) ?? [];

        return new TestDataSetDetailDto(
            dataSet.PublicId,
            dataSet.Name,
            dataSet.Description,
            columns,
            rows,
            dataSet.CreatedAt,
            dataSet.ModifiedAt);
    }
}
