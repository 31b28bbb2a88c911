/*
 * Returns one page of a test suite's test cases. The suite's public ID is first resolved to its
 * internal key, and a missing suite raises NotFoundException. The cases are then counted and paged
 * in Order. Endpoint and spec version IDs linked from the page are looked up in two batched calls
 * to the API design module. Those results are turned into summary DTOs, and every read skips
 * change tracking.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Testing.Application.Queries.GetTestCases;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetTestCasesQueryHandler : Shared.CQRS.IQueryHandler<GetTestCasesQuery, TestCaseListDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public GetTestCasesQueryHandler(TestingDbContext dbContext, IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<TestCaseListDto> Handle(GetTestCasesQuery request, CancellationToken cancellationToken)
    {
        // Resolve test suite public ID to internal Id
        var testSuite = await _dbContext.TestSuites
            .AsNoTracking()
            .Where(s => s.PublicId == request.TestSuitePublicId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");

        // The same ordered query feeds both the count and the page, and sorting by Order before
        // Skip/Take keeps page boundaries consistent between requests.
        var dbQuery = _dbContext.TestCases
            .AsNoTracking()
            .Where(c => c.TestSuiteId == testSuite.Id)
            .OrderBy(c => c.Order);

        // The count covers every case in the suite, ignoring Skip and Take, so callers get the
        // full total alongside a single page.
        var totalCount = await dbQuery.CountAsync(cancellationToken);

        // The projection runs in the database: Method and Url come back null when a case has no
        // RequestConfig, and assertions are counted without being loaded.
        var items = await dbQuery
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(c => new
            {
                c.PublicId,
                c.Name,
                c.Order,
                c.AuthMode,
                c.AuthOverrideJson,
                c.CreatedAt,
                c.ModifiedAt,
                c.LinkedEndpointId,
                c.LinkedSpecVersionId,
                Method = c.RequestConfig != null ? c.RequestConfig.Method : null,
                Url = c.RequestConfig != null ? c.RequestConfig.Url : null,
                AssertionCount = c.Assertions.Count,
            })
            .ToListAsync(cancellationToken);

        // Batch-resolve linked endpoint/version references
        var endpointIds = items
            .Where(i => i.LinkedEndpointId.HasValue)
            .Select(i => i.LinkedEndpointId!.Value)
            .Distinct()
            .ToList();

        // The module is called only when the page links at least one endpoint; otherwise an empty
        // dictionary makes every lookup below miss. Distinct sends each ID once, so three cases
        // linking endpoint 5 send just 5.
        var endpoints = endpointIds.Count > 0
            ? await _apiDesignModule.GetEndpointBasicInfoByIdsAsync(endpointIds, cancellationToken)
            : new Dictionary<long, EndpointBasicInfoDto>();

        var versionIds = items
            .Where(i => i.LinkedSpecVersionId.HasValue)
            .Select(i => i.LinkedSpecVersionId!.Value)
            .Distinct()
            .ToList();

        var versions = versionIds.Count > 0
            ? await _apiDesignModule.GetSpecVersionsByIdsAsync(versionIds, cancellationToken)
            : new Dictionary<long, SpecVersionDto>();

        // Returns null when no endpoint is linked or the module did not return it. A missing spec
        // version only leaves the version number null.
        LinkedEndpointInfoDto? ResolveLinked(long? endpointId, long? specVersionId)
        {
            if (!endpointId.HasValue || !endpoints.TryGetValue(endpointId.Value, out var ep))
                return null;

            string? versionNumber = null;
            if (specVersionId.HasValue && versions.TryGetValue(specVersionId.Value, out var ver))
                versionNumber = ver.VersionNumber;

            return new LinkedEndpointInfoDto(ep.PublicId, ep.Path, ep.Method, versionNumber);
        }

        // AuthMode is emitted as its lowercased enum name, and the auth type is extracted from the
        // mode and override JSON.
        var result = new TestCaseListDto(
            items.Select(c => new TestCaseDto(
                c.PublicId,
                c.Name,
                c.Order,
                c.AuthMode.ToString().ToLowerInvariant(),
                TestCaseAuthOverride.ExtractAuthType(c.AuthMode, c.AuthOverrideJson),
                ResolveLinked(c.LinkedEndpointId, c.LinkedSpecVersionId),
                c.CreatedAt,
                c.ModifiedAt,
                null, null,
                c.Method,
                c.Url,
                c.AssertionCount
            )).ToList(),
            totalCount);

        return result;
    }
}
