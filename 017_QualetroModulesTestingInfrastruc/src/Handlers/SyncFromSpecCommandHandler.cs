/*
 * Realigns a test case that is linked to an API endpoint with that endpoint's pinned contract.
 * Handle loads the test case and its request config, resolves the target environment, and fetches
 * the contract pinned for that environment. After a guard check it regenerates the request body,
 * rewrites the request config and stores a new endpoint snapshot. Both changes are saved in one
 * call, and only then are the test case's pending review items resolved. The order matters: if the
 * save fails, the review item is not cleared.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.Testing.Application.Commands.SyncFromSpec;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class SyncFromSpecCommandHandler : ICommandHandler<SyncFromSpecCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly ITestRequestBodyGenerator _bodyGenerator;
    private readonly ITestEnvironmentResolver _environmentResolver;
    private readonly IArtifactSyncReviewQueue _reviewQueue;

    public SyncFromSpecCommandHandler(
        TestingDbContext dbContext,
        IApiDesignModule apiDesignModule,
        ITestRequestBodyGenerator bodyGenerator,
        ITestEnvironmentResolver environmentResolver,
        IArtifactSyncReviewQueue reviewQueue)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
        _bodyGenerator = bodyGenerator;
        _environmentResolver = environmentResolver;
        _reviewQueue = reviewQueue;
    }

    public async Task Handle(SyncFromSpecCommand request, CancellationToken cancellationToken)
    {
        // RequestConfig is included because it is updated below, and soft-deleted test cases count
        // as missing, so they produce NotFoundException.
        var testCase = await _dbContext.TestCases
            .Include(tc => tc.RequestConfig)
            .FirstOrDefaultAsync(
                tc => tc.PublicId == request.TestCasePublicId && !tc.IsDeleted,
                cancellationToken);

        if (testCase == null)
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");

        // This check makes the later LinkedEndpointId.Value call safe; an unlinked test case fails
        // with NOT_LINKED before any other lookup runs.
        if (!testCase.LinkedEndpointId.HasValue)
            throw new ValidationException("Test case is not linked to an endpoint.", "NOT_LINKED");

        // Resolve the target environment *before* fetching the linked contract so the
        // lookup can pin per-environment baselines to the resolved specification version.
        var environmentId = await _environmentResolver.ResolveForTestCaseAsync(
            request.TestCasePublicId, request.EnvironmentPublicId, cancellationToken);

        var linkedBaseline = await _apiDesignModule.GetPinnedContractForEndpointAsync(
            testCase.LinkedEndpointId.Value, environmentId, cancellationToken);

        // The guard runs before any change to the test case, so if it throws, nothing is modified
        // or saved.
        LinkedBaselineGuard.EnsureSyncable(linkedBaseline, testCase.LinkedEndpointSnapshotJson);

        var contract = linkedBaseline.Contract;

        // Regenerate request body from the (pinned) contract schema
        var generatedBody = _bodyGenerator.Generate(contract.RequestBodySchemaJson, contract.Method);

        // Sync the request config with pinned contract data
        if (testCase.RequestConfig != null)
        {
            // Method and URL always come from the contract, and the body falls back to the
            // existing body when the generator returns null. Content type, timeout, scripts and
            // URL encoding keep their current values, while followRedirects and verifySsl are set
            // to true whatever they were before. When RequestConfig is null, this step is skipped
            // but the snapshot is still relinked.
            testCase.RequestConfig.Update(
                method: contract.Method,
                url: contract.Path,
                body: generatedBody ?? testCase.RequestConfig.Body,
                contentType: testCase.RequestConfig.ContentType,
                timeoutMs: testCase.RequestConfig.TimeoutMs,
                preRequestScript: testCase.RequestConfig.PreRequestScript,
                postResponseScript: testCase.RequestConfig.PostResponseScript,
                followRedirects: true,
                verifySsl: true,
                urlEncoding: testCase.RequestConfig.UrlEncoding);
        }

        // Update the linked contract snapshot with the pinned (resolved) contract
        var resolvedJson = EndpointContractJson.Serialize(contract);
        // The test case is relinked to the pinned contract's id and spec version, with the
        // serialized contract as its new snapshot, so later comparisons start from this version.
        testCase.LinkEndpoint(contract.Id, resolvedJson, contract.SpecVersionId);

        // A single save persists the request config update and the relink together.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // A successful sync clears any "baseline deleted" pending-review item - the
        // test case is tracking a current baseline again.
        await _reviewQueue.ResolveForArtifactAsync(
            ArtifactSurface.TestCase, testCase.PublicId, request.UserId, cancellationToken);
    }
}
