/*
 * Adds a bare test case to an existing suite and returns it as a detail DTO. The handler loads the
 * suite by public id together with its current cases, places the new case after the highest
 * existing order, stamps the creator, and saves with one SaveChangesAsync call. Fields the new
 * case cannot have yet are filled with empty or null values.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.CreateTestCase;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class CreateTestCaseCommandHandler : ICommandHandler<CreateTestCaseCommand, TestCaseDetailDto>
{
    private readonly TestingDbContext _dbContext;

    public CreateTestCaseCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<TestCaseDetailDto> Handle(
        CreateTestCaseCommand request,
        CancellationToken cancellationToken)
    {
        // Including TestCases lets the next order be computed in memory from the suite's loaded
        // cases.
        var testSuite = await _dbContext.TestSuites
            .Include(s => s.TestCases)
            .FirstOrDefaultAsync(s => s.PublicId == request.TestSuitePublicId, cancellationToken);

        if (testSuite is null)
            throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");

        // The new order is one past the highest, so orders 0, 1 and 4 give 5; an empty suite uses
        // -1 so that its first case gets 0.
        var maxOrder = testSuite.TestCases.Any()
            ? testSuite.TestCases.Max(c => c.Order)
            : -1;

        var testCase = TestCase.Create(testSuite.Id, request.Name, maxOrder + 1);
        testCase.SetCreated(request.CreatorUserId);

        _dbContext.TestCases.Add(testCase);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // A case created here has nothing attached yet, so config, assertions, extractions and
        // link are returned as empty or null rather than queried.
        return new TestCaseDetailDto(
            Id: testCase.PublicId,
            Name: testCase.Name,
            Order: testCase.Order,
            AuthMode: testCase.AuthMode.ToString().ToLowerInvariant(),
            AuthType: null,
            RequestConfig: null,
            Assertions: Array.Empty<AssertionDto>(),
            ResponseExtractions: Array.Empty<ResponseExtractionDto>(),
            LinkedEndpoint: null,
            CreatedAt: testCase.CreatedAt,
            ModifiedAt: testCase.ModifiedAt);
    }
}
