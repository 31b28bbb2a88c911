/*
 * Creates a named data set of columns and rows under a test suite and returns it as a detail DTO.
 * The suite is looked up by public id, skipping deleted suites. The name is then checked for
 * uniqueness within that suite before the columns and rows are stored as JSON strings and saved.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.CreateTestDataSet;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class CreateTestDataSetCommandHandler : ICommandHandler<CreateTestDataSetCommand, TestDataSetDetailDto>
{
    private readonly TestingDbContext _dbContext;

    public CreateTestDataSetCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<TestDataSetDetailDto> Handle(
        CreateTestDataSetCommand request,
        CancellationToken cancellationToken)
    {
        // Only the internal id is projected and nothing is tracked, since the suite itself is not
        // changed here.
        var testSuite = await _dbContext.TestSuites
            .AsNoTracking()
            .Where(s => s.PublicId == request.TestSuitePublicId && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (testSuite is null)
            throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");

        // Uniqueness is checked per suite and ignores deleted data sets, so the name of a deleted
        // set can be reused.
        var duplicate = await _dbContext.TestDataSets
            .AnyAsync(
                d => d.TestSuiteId == testSuite.Id && d.Name == request.Name && !d.IsDeleted,
                cancellationToken);

        if (duplicate)
            throw new ConflictException("A data set with this name already exists in the suite.", "DATA_SET_NAME_DUPLICATE");

        // Columns and rows are persisted as serialized JSON text, and the response below echoes
        // the request objects instead of parsing them back.
        var columnsJson = JsonSerializer.Serialize(request.Columns);
        var rowsJson = JsonSerializer.Serialize(request.Rows);

        var dataSet = TestDataSet.Create(testSuite.Id, request.Name, request.Description, columnsJson, rowsJson);
        dataSet.SetCreated(request.CreatorUserId);

        _dbContext.TestDataSets.Add(dataSet);

        await _dbContext.SaveChangesAsync(cancellationToken);

        return new TestDataSetDetailDto(
            Id: dataSet.PublicId,
            Name: dataSet.Name,
            Description: dataSet.Description,
            Columns: request.Columns,
            Rows: request.Rows,
            CreatedAt: dataSet.CreatedAt,
            ModifiedAt: dataSet.ModifiedAt);
    }
}
