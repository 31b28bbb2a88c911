/*
 * Imports a table of columns and rows into a test data set of a non-deleted test suite, storing
 * both as JSON strings. Handle checks the suite and then routes by mode. Replace with a target id
 * overwrites that data set, and Append with a target id adds rows to it. Any other combination,
 * including either mode without a target, creates a new data set. Each path saves once and returns
 * the resulting columns and rows as arrays.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.ImportTestData;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class ImportTestDataCommandHandler : ICommandHandler<ImportTestDataCommand, TestDataSetDetailDto>
{
    private readonly TestingDbContext _dbContext;

    public ImportTestDataCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<TestDataSetDetailDto> Handle(
        ImportTestDataCommand request,
        CancellationToken cancellationToken)
    {
        var testSuite = await _dbContext.TestSuites
            .AsNoTracking()
            .Where(s => s.PublicId == request.TestSuitePublicId && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // Only the suite's internal Id is needed, because every path below matches data sets by
        // TestSuiteId.
        if (testSuite == null)
            throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");

        if (request.Mode == ImportMode.Replace && request.TargetDataSetPublicId.HasValue)
        {
            return await ReplaceExistingAsync(request, testSuite.Id, cancellationToken);
        }

        if (request.Mode == ImportMode.Append && request.TargetDataSetPublicId.HasValue)
        {
            return await AppendToExistingAsync(request, testSuite.Id, cancellationToken);
        }

        return await CreateNewAsync(request, testSuite.Id, cancellationToken);
    }

    private async Task<TestDataSetDetailDto> AppendToExistingAsync(
        ImportTestDataCommand request,
        long testSuiteId,
        CancellationToken cancellationToken)
    {
        // The data set is loaded with tracking, so the changes made through UpdateRows and
        // SetModified are written by SaveChangesAsync. Matching on TestSuiteId as well means a
        // data set belonging to another suite is reported as not found.
        var dataSet = await _dbContext.TestDataSets
            .FirstOrDefaultAsync(d => d.PublicId == request.TargetDataSetPublicId!.Value
                && d.TestSuiteId == testSuiteId && !d.IsDeleted, cancellationToken);

        if (dataSet == null)
            throw new NotFoundException("Target data set not found.", "DATA_SET_NOT_FOUND");

        // A stored JSON null becomes an empty array, so such a data set accepts only an import
        // with zero columns.
        var existingColumns = System.Text.Json.JsonSerializer.Deserialize<string[]>(dataSet.ColumnsJson)
            ?? Array.Empty<string>();

        // Only the column count is compared, not the names. Existing columns a,b,c with imported
        // x,y,z pass, while 3 existing against 4 imported throws COLUMN_COUNT_MISMATCH.
        if (existingColumns.Length != request.Columns.Length)
        {
            throw new ValidationException(
                $"Column count mismatch: existing data set has {existingColumns.Length} columns, import has {request.Columns.Length} columns.",
                "COLUMN_COUNT_MISMATCH");
        }

        var existingRows = System.Text.Json.JsonSerializer.Deserialize<string[][]>(dataSet.RowsJson)
            ?? Array.Empty<string[]>();

        // Existing rows keep their order and the imported rows follow them, so 5 stored rows plus
        // 2 imported give 7 rows.
        var mergedRows = existingRows.Concat(request.Rows).ToArray();
        var mergedRowsJson = System.Text.Json.JsonSerializer.Serialize(mergedRows);

        dataSet.UpdateRows(mergedRowsJson);
        dataSet.SetModified(request.CreatorUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The response reports the stored columns, because the imported column names are not
        // written in this mode. Name and description also stay unchanged.
        return new TestDataSetDetailDto(
            dataSet.PublicId,
            dataSet.Name,
            dataSet.Description,
            existingColumns,
            mergedRows,
            dataSet.CreatedAt,
            dataSet.ModifiedAt);
    }

    private async Task<TestDataSetDetailDto> ReplaceExistingAsync(
        ImportTestDataCommand request,
        long testSuiteId,
        CancellationToken cancellationToken)
    {
        var dataSet = await _dbContext.TestDataSets
            .FirstOrDefaultAsync(d => d.PublicId == request.TargetDataSetPublicId!.Value
                && d.TestSuiteId == testSuiteId && !d.IsDeleted, cancellationToken);

        if (dataSet == null)
            throw new NotFoundException("Target data set not found.", "DATA_SET_NOT_FOUND");

        var columnsJson = System.Text.Json.JsonSerializer.Serialize(request.Columns);
        var rowsJson = System.Text.Json.JsonSerializer.Serialize(request.Rows);

        // Name, description, columns and rows are all overwritten from the request, and none of
        // the earlier rows are kept.
        dataSet.Update(request.Name, request.Description, columnsJson, rowsJson);
        dataSet.SetModified(request.CreatorUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new TestDataSetDetailDto(
            dataSet.PublicId,
            dataSet.Name,
            dataSet.Description,
            request.Columns,
            request.Rows,
            dataSet.CreatedAt,
            dataSet.ModifiedAt);
    }

    private async Task<TestDataSetDetailDto> CreateNewAsync(
        ImportTestDataCommand request,
        long testSuiteId,
        CancellationToken cancellationToken)
    {
        var columnsJson = System.Text.Json.JsonSerializer.Serialize(request.Columns);
        var rowsJson = System.Text.Json.JsonSerializer.Serialize(request.Rows);

        // SetCreated runs before Add, so the creator is set on the entity before SaveChangesAsync
        // inserts it.
        var dataSet = TestDataSet.Create(
            testSuiteId,
            request.Name,
            request.Description,
            columnsJson,
            rowsJson);

        dataSet.SetCreated(request.CreatorUserId);
        _dbContext.TestDataSets.Add(dataSet);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new TestDataSetDetailDto(
            dataSet.PublicId,
            dataSet.Name,
            dataSet.Description,
            request.Columns,
            request.Rows,
            dataSet.CreatedAt,
            dataSet.ModifiedAt);
    }
}
