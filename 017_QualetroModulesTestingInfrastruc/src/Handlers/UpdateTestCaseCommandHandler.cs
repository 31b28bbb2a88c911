/*
 * Updates a test case and returns its refreshed detail view. Handle loads the case with its
 * request config and its non-deleted assertions and extractions in order. It applies the name and
 * the optional fixture fields, stamps the modifier and saves. When the caller supplies an expected
 * row version, that value replaces the tracked original before the save. After saving, it counts
 * live headers in a separate query and builds every DTO from the entities already in memory.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.UpdateTestCase;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class UpdateTestCaseCommandHandler
    : ICommandHandler<UpdateTestCaseCommand, TestCaseDetailDto>
{
    private readonly TestingDbContext _dbContext;

    public UpdateTestCaseCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<TestCaseDetailDto> Handle(
        UpdateTestCaseCommand request,
        CancellationToken cancellationToken)
    {
        // Filtered includes keep soft-deleted assertions and extractions out of the loaded
        // collections and sort them by Order, so the DTO lists below come out in that order
        // without further sorting.
        var testCase = await _dbContext.TestCases
            .Include(tc => tc.RequestConfig)
            .Include(tc => tc.Assertions.Where(a => !a.IsDeleted).OrderBy(a => a.Order))
            .Include(tc => tc.ResponseExtractions.Where(e => !e.IsDeleted).OrderBy(e => e.Order))
            .FirstOrDefaultAsync(c =>
                c.PublicId == request.TestCasePublicId,
                cancellationToken);

        if (testCase is null)
        {
            throw new NotFoundException(
                "Test case not found.", "TEST_CASE_NOT_FOUND");
        }

        testCase.Update(request.Name);

        // A null value leaves the stored fixture scope and capture name alone; only non-null
        // values are passed to the entity.
        if (request.FixtureScopeJson is not null)
        {
            testCase.SetFixtureScope(request.FixtureScopeJson);
        }

        if (request.CaptureToFixtureName is not null)
        {
            testCase.SetCaptureToFixtureName(request.CaptureToFixtureName);
        }

        testCase.SetModified(request.ModifierUserId);

        if (request.ExpectedRowVersion is not null)
        {
            var entry = _dbContext.Entry(testCase);
            // Overwriting the original value makes EF Core compare the stored RowVersion with the
            // caller's expected value rather than the one just read. If RowVersion is a
            // concurrency token, a mismatch makes SaveChangesAsync throw
            // DbUpdateConcurrencyException.
            entry.Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        RequestConfigDto? requestConfigDto = null;
        if (testCase.RequestConfig is not null)
        {
            // Headers aren't loaded with the case, so only their number is fetched: rows of this
            // config that aren't soft-deleted.
            var headerCount = await _dbContext.RequestHeaders
                .CountAsync(h =>
                    h.RequestConfigId == testCase.RequestConfig.Id
                    && !h.IsDeleted,
                    cancellationToken);

            requestConfigDto = new RequestConfigDto(
                testCase.RequestConfig.PublicId,
                testCase.RequestConfig.Method,
                testCase.RequestConfig.Url,
                testCase.RequestConfig.ContentType,
                testCase.RequestConfig.TimeoutMs,
                headerCount,
                testCase.RequestConfig.CreatedAt,
                testCase.RequestConfig.ModifiedAt);
        }

        var assertionDtos = testCase.Assertions
            .Select(a => new AssertionDto(
                a.PublicId,
                a.Type.ToString(),
                a.Operator.ToString(),
                a.Target,
                a.ExpectedValue,
                a.IsEnabled,
                a.Order))
            .ToList();

        var extractionDtos = testCase.ResponseExtractions
            .Select(e => new ResponseExtractionDto(
                e.PublicId,
                e.VariableName,
                JsonNamingPolicy.CamelCase.ConvertName(e.Source.ToString()),
                e.JsonPath,
                e.HeaderName,
                e.Order))
            .ToList();

        // The row version is returned as Base64 of the entity's current RowVersion bytes, the form
        // a caller can send back as its expected version.
        return new TestCaseDetailDto(
            testCase.PublicId,
            testCase.Name,
            testCase.Order,
            testCase.AuthMode.ToString().ToLowerInvariant(),
            TestCaseAuthOverride.ExtractAuthType(testCase.AuthMode, testCase.AuthOverrideJson),
            requestConfigDto,
            assertionDtos,
            extractionDtos,
            null,
            testCase.CreatedAt,
            testCase.ModifiedAt,
            testCase.FixtureScopeJson,
            testCase.CaptureToFixtureName,
            RowVersion: Convert.ToBase64String(testCase.RowVersion));
    }
}
