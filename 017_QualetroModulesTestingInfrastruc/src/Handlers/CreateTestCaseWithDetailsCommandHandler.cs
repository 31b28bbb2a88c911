/*
 * Creates a test case in one step with its request configuration, headers, assertions and an
 * optional link to an API design endpoint, then returns the case's public id. Everything is built
 * in memory on the case aggregate, and the case is added to the context and saved only at the end.
 * A missing suite or endpoint therefore throws before any SaveChangesAsync call is made.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Testing.Application.Commands.CreateTestCaseWithDetails;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class CreateTestCaseWithDetailsCommandHandler : ICommandHandler<CreateTestCaseWithDetailsCommand, Guid>
{
    private readonly TestingDbContext _dbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public CreateTestCaseWithDetailsCommandHandler(
        TestingDbContext dbContext,
        IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<Guid> Handle(
        CreateTestCaseWithDetailsCommand request,
        CancellationToken cancellationToken)
    {
        var testSuite = await _dbContext.TestSuites
            .Include(s => s.TestCases)
            .FirstOrDefaultAsync(s => s.PublicId == request.TestSuitePublicId, cancellationToken);

        if (testSuite is null)
            throw new NotFoundException("Test suite not found.", "TEST_SUITE_NOT_FOUND");

        // Placement matches a plain create: one past the highest existing order, or 0 for an empty
        // suite.
        var maxOrder = testSuite.TestCases.Any()
            ? testSuite.TestCases.Max(c => c.Order)
            : -1;

        // Create TestCase
        var testCase = TestCase.Create(testSuite.Id, request.Name, maxOrder + 1);
        testCase.SetCreated(request.UserId);

        // Create RequestConfig
        var requestConfig = RequestConfig.Create(
            testCase.Id,
            request.Method,
            request.Url,
            request.Body,
            request.ContentType,
            request.TimeoutMs,
            request.PreRequestScript,
            request.PostResponseScript,
            request.FollowRedirects,
            request.VerifySsl,
            request.UrlEncoding);
        requestConfig.SetCreated(request.UserId);

        // Create Headers
        if (request.Headers is not null)
        {
            // Headers are numbered in input order starting at 0, and a null header list leaves the
            // config without headers.
            var headerOrder = 0;
            foreach (var headerInput in request.Headers)
            {
                var header = RequestHeader.Create(
                    requestConfig.Id,
                    headerInput.Name,
                    headerInput.Value,
                    headerInput.IsEnabled,
                    headerOrder++);
                header.SetCreated(request.UserId);
                requestConfig.AddHeader(header);
            }
        }

        testCase.SetRequestConfig(requestConfig);

        // Create Assertions
        var assertionOrder = 0;
        // Assertions keep their input order as 0, 1, 2 and so on, and assertionOrder stays live so
        // that an automatically added assertion can follow them.
        foreach (var assertionInput in request.Assertions)
        {
            var assertion = Assertion.Create(
                testCase.Id,
                assertionInput.Type,
                assertionInput.Operator,
                assertionInput.Target,
                assertionInput.ExpectedValue,
                assertionInput.IsEnabled,
                assertionOrder++);
            assertion.SetCreated(request.UserId);
            testCase.AddAssertion(assertion);
        }

        // Handle LinkedEndpointId
        if (request.LinkedEndpointId is not null)
        {
            // The endpoint is looked up through the API design module, and a null result aborts
            // the whole create with ENDPOINT_NOT_FOUND.
            var endpoint = await _apiDesignModule.GetEndpointContractAsync(
                request.LinkedEndpointId.Value, cancellationToken);

            if (endpoint is null)
                throw new NotFoundException("API endpoint not found.", "ENDPOINT_NOT_FOUND");

            // Store frozen contract snapshot
            var snapshotJson = EndpointContractJson.Serialize(endpoint);
            testCase.LinkEndpoint(
                request.LinkedEndpointId.Value,
                snapshotJson,
                endpoint.SpecVersionId);

            // Auto-create ResponseSchemaMatch assertion (Type=5) if not already present
            var hasSchemaMatch = testCase.Assertions.Any(
                a => a.Type == AssertionType.ResponseSchemaMatch && !a.IsDeleted);
            if (!hasSchemaMatch)
            {
                // For example, with three request assertions at orders 0 to 2, this one gets order
                // 3, is enabled, and uses Exists with no target or expected value.
                var autoSchemaAssertion = Assertion.Create(
                    testCase.Id,
                    AssertionType.ResponseSchemaMatch,
                    AssertionOperator.Exists,
                    target: null,
                    expectedValue: null,
                    isEnabled: true,
                    order: assertionOrder++);
                autoSchemaAssertion.SetCreated(request.UserId);
                testCase.AddAssertion(autoSchemaAssertion);
            }
        }

        // The case is added only after every check has passed, so any earlier throw leaves nothing
        // saved by this handler.
        _dbContext.TestCases.Add(testCase);

        await _dbContext.SaveChangesAsync(cancellationToken);

        return testCase.PublicId;
    }
}
