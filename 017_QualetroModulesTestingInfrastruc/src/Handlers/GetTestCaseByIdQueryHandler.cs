/*
 * Answers a query for one test case by its public id and returns a detail DTO built from the
 * testing database and the API design module. Handle loads the test case with its request config
 * and its non-deleted assertions and extractions, and throws if nothing matches. It then counts
 * live headers in a second database query and maps each child to its DTO. A linked endpoint, when
 * present, is resolved through the API design module, with a further lookup for its spec version.
 * All reads are untracked, so the handler changes no stored state.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Testing.Application.Queries.GetTestCaseById;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text.Json;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetTestCaseByIdQueryHandler : IQueryHandler<GetTestCaseByIdQuery, TestCaseDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public GetTestCaseByIdQueryHandler(
        TestingDbContext dbContext,
        IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<TestCaseDetailDto> Handle(GetTestCaseByIdQuery request, CancellationToken cancellationToken)
    {
        // The filtered includes drop soft-deleted assertions and extractions and keep them sorted
        // by Order. AsSplitQuery makes EF Core load each included collection with its own SQL
        // query instead of one joined result set. AsNoTracking is enough because the entities are
        // only read.
        var testCase = await _dbContext.TestCases
            .AsNoTracking()
            .Include(tc => tc.RequestConfig)
            .Include(tc => tc.Assertions.Where(a => !a.IsDeleted).OrderBy(a => a.Order))
            .Include(tc => tc.ResponseExtractions.Where(e => !e.IsDeleted).OrderBy(e => e.Order))
            .AsSplitQuery()
            .FirstOrDefaultAsync(c => c.PublicId == request.TestCasePublicId, cancellationToken);

        // A public id with no match ends the query with an exception rather than a null result.
        if (testCase is null)
        {
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");
        }

        // Build request config DTO
        RequestConfigDto? requestConfigDto = null;
        if (testCase.RequestConfig is not null)
        {
            // Only the number of non-deleted headers is needed, so they are counted in the
            // database instead of loaded, and this query runs only when a request config exists.
            var headerCount = await _dbContext.RequestHeaders
                .CountAsync(h => h.RequestConfigId == testCase.RequestConfig.Id && !h.IsDeleted, cancellationToken);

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

        // Map assertions
        var assertionDtos = testCase.Assertions.Select(a => new AssertionDto(
            a.PublicId,
            a.Type.ToString(),
            a.Operator.ToString(),
            a.Target,
            a.ExpectedValue,
            a.IsEnabled,
            a.Order)).ToList();

        // Map response extractions
        var extractionDtos = testCase.ResponseExtractions.Select(e => new ResponseExtractionDto(
            e.PublicId,
            e.VariableName,
            JsonNamingPolicy.CamelCase.ConvertName(e.Source.ToString()),
            e.JsonPath,
            e.HeaderName,
            e.Order)).ToList();

        // Build linked endpoint info
        LinkedEndpointInfoDto? linkedEndpoint = null;
        if (testCase.LinkedEndpointId.HasValue)
        {
            // If the API design module returns no contract for the stored id, linkedEndpoint stays
            // null even though the test case carries a link.
            var contract = await _apiDesignModule.GetEndpointContractAsync(testCase.LinkedEndpointId.Value, cancellationToken);
            if (contract is not null)
            {
                string? specVersionNumber = null;
                if (testCase.LinkedSpecVersionId.HasValue)
                {
                    // The batch lookup is called with a single id. When the returned map has no
                    // entry for it, the version number stays null and the endpoint info is still
                    // built.
                    var versionsMap = await _apiDesignModule.GetSpecVersionsByIdsAsync(
                        new[] { testCase.LinkedSpecVersionId.Value }, cancellationToken);
                    if (versionsMap.TryGetValue(testCase.LinkedSpecVersionId.Value, out var versionDto))
                    {
                        specVersionNumber = versionDto.VersionNumber;
                    }
                }

                linkedEndpoint = new LinkedEndpointInfoDto(
                    contract.PublicId,
                    contract.Path,
                    contract.Method,
                    specVersionNumber);
            }
        }

        // AuthMode is fully lowercased rather than camel-cased, so a value named ApiKey would
        // become apikey. The RowVersion bytes are Base64-encoded so they can be carried as a
        // string in the DTO.
        return new TestCaseDetailDto(
            testCase.PublicId,
            testCase.Name,
            testCase.Order,
            testCase.AuthMode.ToString().ToLowerInvariant(),
            TestCaseAuthOverride.ExtractAuthType(testCase.AuthMode, testCase.AuthOverrideJson),
            requestConfigDto,
            assertionDtos,
            extractionDtos,
            linkedEndpoint,
            testCase.CreatedAt,
            testCase.ModifiedAt,
            testCase.FixtureScopeJson,
            testCase.CaptureToFixtureName,
            Convert.ToBase64String(testCase.RowVersion));
    }
}
