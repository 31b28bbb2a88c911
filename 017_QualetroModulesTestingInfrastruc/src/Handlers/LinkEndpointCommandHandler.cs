using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.Testing.Application.Commands.LinkEndpoint;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Links (or re-links) a <see cref="TestCase"/> to an API endpoint. Resolves the endpoint
/// through the <see cref="IApiDesignModule"/> public contract and stores its
/// <see cref="EndpointContractDto"/> snapshot on the test case.
/// </summary>
/// <remarks>
/// • The endpoint is resolved through <see cref="IApiDesignModule"/>
///   (<c>GetEndpointIdInProjectAsync</c> + <c>GetEndpointContractAsync</c>) — never the
///   ApiDesign domain entities directly.
/// • Always overwrites the snapshot.
/// • Pending artifact-sync reviews for the test case are resolved after linking.
/// </remarks>
public class LinkEndpointCommandHandler : ICommandHandler<LinkEndpointCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly IArtifactSyncReviewQueue _reviewQueue;

    public LinkEndpointCommandHandler(
        TestingDbContext dbContext,
        IApiDesignModule apiDesignModule,
        IArtifactSyncReviewQueue reviewQueue)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
        _reviewQueue = reviewQueue;
    }

    public async Task Handle(LinkEndpointCommand request, CancellationToken cancellationToken)
    {
        var testCase = await _dbContext.TestCases
            .Include(tc => tc.Assertions.Where(a => !a.IsDeleted))
            // The suite's project scopes the endpoint lookup.
            .Include(tc => tc.TestSuite)
            .FirstOrDefaultAsync(tc => tc.PublicId == request.TestCasePublicId && !tc.IsDeleted, cancellationToken);

        // Soft-deleted test cases count as missing, so linking one reports not found rather than
        // reviving it.
        if (testCase == null)
        {
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");
        }

        // The lookup is scoped to the suite's project, so an endpoint public id from another
        // project resolves to null and is treated as not found.
        var endpointId = await _apiDesignModule.GetEndpointIdInProjectAsync(
            request.EndpointPublicId, testCase.TestSuite.ProjectId, cancellationToken);

        if (endpointId is null)
        {
            throw new NotFoundException("API endpoint not found.", "ENDPOINT_NOT_FOUND");
        }

        var contract = await _apiDesignModule.GetEndpointContractAsync(endpointId.Value, cancellationToken);

        // The endpoint can pass the project check yet have no contract; this reports the same code
        // as a missing endpoint.
        if (contract == null)
        {
            throw new NotFoundException("API endpoint not found.", "ENDPOINT_NOT_FOUND");
        }

        var snapshot = EndpointContractJson.Serialize(contract);
        testCase.LinkEndpoint(endpointId.Value, snapshot, contract.SpecVersionId);

        // Add a response-contract assertion if the test case has none yet.
        var alreadyHasContractAssertion = testCase.Assertions
            .Any(a => a.Type == AssertionType.ResponseMatchesContract && !a.IsDeleted);

        if (!alreadyHasContractAssertion)
        {
            // Order continues after the highest existing one, starting at 0 when there are no
            // assertions; with orders 0, 1 and 4 the new assertion gets 5.
            var nextOrder = testCase.Assertions.Any() ? testCase.Assertions.Max(a => a.Order) : -1;
            var contractAssertion = Assertion.Create(
                testCase.Id,
                type: AssertionType.ResponseMatchesContract,
                @operator: AssertionOperator.Equals,
                expectedValue: null,
                target: null,
                isEnabled: true,
                order: nextOrder + 1);
            contractAssertion.SetCreated(request.UserId);
            _dbContext.Assertions.Add(contractAssertion);
        }

        // Saved before the review queue is touched, so pending reviews are resolved only once the
        // link and any new assertion are stored.
        await _dbContext.SaveChangesAsync(cancellationToken);

        await _reviewQueue.ResolveForArtifactAsync(
            ArtifactSurface.TestCase, testCase.PublicId, request.UserId, cancellationToken);
    }
}
