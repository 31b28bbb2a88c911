/*
 * Renames and rewrites a non-deleted test data set. Handle finds the set by public id and checks
 * for a name clash among live sets of the same suite, but only when the name actually changes. It
 * then serializes the column and row lists to JSON for the entity, stamps the modifier and saves.
 * The response echoes the request's columns and rows rather than parsing the stored JSON back.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.UpdateTestDataSet;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class UpdateTestDataSetCommandHandler
    : ICommandHandler<UpdateTestDataSetCommand, TestDataSetDetailDto>
{
    private readonly TestingDbContext _dbContext;

    public UpdateTestDataSetCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<TestDataSetDetailDto> Handle(
        UpdateTestDataSetCommand request,
        CancellationToken cancellationToken)
    {
        var dataSet = await _dbContext.TestDataSets
            .FirstOrDefaultAsync(d =>
                d.PublicId == request.TestDataSetPublicId && !d.IsDeleted,
                cancellationToken);

        if (dataSet is null)
        {
            throw new NotFoundException(
                "Test data set not found.", "DATA_SET_NOT_FOUND");
        }

        // The comparison is ordinal, so a case-only rename such as 'Users' to 'users' still runs
        // the duplicate query, while an unchanged name skips it.
        if (!string.Equals(dataSet.Name, request.Name, StringComparison.Ordinal))
        {
            // The Id condition excludes this set itself, and soft-deleted sets don't block reuse
            // of a name.
            var nameDuplicate = await _dbContext.TestDataSets
                .AnyAsync(d =>
                    d.TestSuiteId == dataSet.TestSuiteId
                    && d.Name == request.Name
                    && !d.IsDeleted
                    && d.Id != dataSet.Id,
                    cancellationToken);

            if (nameDuplicate)
            {
                throw new ConflictException(
                    "A data set with this name already exists in the suite.",
                    "DATA_SET_NAME_DUPLICATE");
            }
        }

        // Both lists are stored as JSON text, and a null list serializes to the text 'null'.
        var columnsJson = JsonSerializer.Serialize(request.Columns);
        var rowsJson = JsonSerializer.Serialize(request.Rows);

        dataSet.Update(request.Name, request.Description, columnsJson, rowsJson);
        dataSet.SetModified(request.ModifierUserId);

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
