/*
 * Builds a contract-test summary for one test suite. It loads the non-deleted suite by public id,
 * then reads the linked endpoint id of each of its non-deleted cases. From those ids it counts
 * linked cases and distinct covered endpoints, and asks the API design module which specs own
 * those endpoints. For each spec it runs a batch drift comparison and adds up the endpoints of
 * that spec's latest published version.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Testing.Application.Queries.GetContractTestSummary;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetContractTestSummaryQueryHandler : IQueryHandler<GetContractTestSummaryQuery, ContractTestSummaryDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly BatchSchemaDriftService _driftService;

    public GetContractTestSummaryQueryHandler(
        TestingDbContext dbContext,
        IApiDesignModule apiDesignModule,
        BatchSchemaDriftService driftService)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
        _driftService = driftService;
    }

    public async Task<ContractTestSummaryDto> Handle(GetContractTestSummaryQuery request, CancellationToken cancellationToken)
    {
        var suite = await _dbContext.TestSuites
            .AsNoTracking()
            .FirstOrDefaultAsync(
                s => s.PublicId == request.SuitePublicId && !s.IsDeleted,
                cancellationToken);

        // A soft-deleted suite is reported the same way as one that does not exist.
        if (suite == null) throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");

        // Only the linked endpoint id is projected, since the counts below need nothing else from
        // each case.
        var allTestCases = await _dbContext.TestCases
            .AsNoTracking()
            .Where(tc => tc.TestSuiteId == suite.Id && !tc.IsDeleted)
            .Select(tc => new { tc.LinkedEndpointId })
            .ToListAsync(cancellationToken);

        // linkedCount counts cases, while coveredCount counts distinct endpoints; for example,
        // three cases linked to endpoints 5, 5 and 9 give linkedCount 3 and coveredCount 2.
        var linkedCount = allTestCases.Count(tc => tc.LinkedEndpointId.HasValue);
        var linkedEndpointIds = allTestCases
            .Where(tc => tc.LinkedEndpointId.HasValue)
            .Select(tc => tc.LinkedEndpointId!.Value)
            .Distinct()
            .ToList();
        var coveredCount = linkedEndpointIds.Count;

        // Drift is the batch comparison of each linked spec, kept to this suite's cases; the total
        // counts the endpoints of each linked spec's latest published version.
        var specIds = (await _apiDesignModule.GetSpecIdsByEndpointIdsAsync(linkedEndpointIds, cancellationToken))
            .Values.Distinct().ToList();
        // If no case is linked, specIds is empty, the loop never runs, and both withDrift and
        // totalEndpoints stay 0.
        var latestVersions = await _apiDesignModule.GetLatestPublishedVersionsAsync(specIds, cancellationToken);
        var withDrift = 0;
        var totalEndpoints = 0;
        foreach (var specId in specIds)
        {
            var drift = await _driftService.ComputeAsync(specId, cancellationToken);
            // The drift result covers the whole spec, so items from other suites are filtered out
            // by this suite's public id.
            withDrift += drift.Result.Items.Count(i => i.HasDrift && i.TestSuitePublicId == suite.PublicId);
            // A spec with no published version can still add drift items but adds nothing to
            // totalEndpoints.
            if (latestVersions.TryGetValue(specId, out var latest))
                totalEndpoints += (await _apiDesignModule.GetEndpointsBySpecAsync(specId, latest.VersionId, cancellationToken)).Count;
        }

        return new ContractTestSummaryDto(linkedCount, withDrift, totalEndpoints, coveredCount);
    }
}
