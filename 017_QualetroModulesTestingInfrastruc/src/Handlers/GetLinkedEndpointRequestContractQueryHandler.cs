/*
 * Returns the request contract of the API endpoint linked to a test case, limited to the caller's
 * organization. The handler loads the non-deleted test case with its suite and checks in the
 * projects data that the suite's project belongs to the requesting organization. It then asks the
 * API design module for the endpoint's request contract and full contract and maps both into
 * testing DTOs. A missing test case and a denied access throw the same not-found error, while an
 * unlinked endpoint or a missing request contract yields null.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetLinkedEndpointRequestContract;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetLinkedEndpointRequestContractQueryHandler
    : IQueryHandler<GetLinkedEndpointRequestContractQuery, LinkedEndpointRequestContractDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public GetLinkedEndpointRequestContractQueryHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _apiDesignModule = apiDesignModule;
    }

    public async Task<LinkedEndpointRequestContractDto?> Handle(
        GetLinkedEndpointRequestContractQuery request,
        CancellationToken cancellationToken)
    {
        // The suite is included because the access check below reads TestSuite.ProjectId, and
        // no-tracking suits this read-only query.
        var testCase = await _dbContext.TestCases
            .AsNoTracking()
            .Include(tc => tc.TestSuite)
            .FirstOrDefaultAsync(tc =>
                    tc.PublicId == request.TestCasePublicId &&
                    !tc.IsDeleted,
                cancellationToken);

        if (testCase is null)
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");

        // A project outside the organization gets the same message and code as a missing test
        // case, so the caller cannot tell the two apart.
        var hasAccess = await _projectsDbContext.Projects
            .AsNoTracking()
            .AnyAsync(p =>
                    p.Id == testCase.TestSuite.ProjectId &&
                    p.OrganizationId == request.OrganizationId,
                cancellationToken);

        if (!hasAccess)
            throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");

        // Having no linked endpoint is a normal outcome, so it returns null instead of throwing.
        if (testCase.LinkedEndpointId is null)
            return null;

        var dto = await _apiDesignModule.GetEndpointRequestContractAsync(
            testCase.LinkedEndpointId.Value,
            cancellationToken);

        if (dto is null)
            return null;

        // If this contract is null, the response schemas become an empty list and
        // ComponentSchemasJson stays null. The request fields still come from the first call.
        var endpointContract = await _apiDesignModule.GetEndpointContractAsync(
            testCase.LinkedEndpointId.Value,
            cancellationToken);

        var responseSchemas = endpointContract?.ResponseSchemas
            .Select(r => new LinkedEndpointResponseSchemaDto(r.StatusCode, r.SchemaJson, r.SchemaId))
            .ToList() ?? [];

        return new LinkedEndpointRequestContractDto(
            dto.HeaderParameters.Select(p => new LinkedEndpointHeaderParameterDto(
                p.Name, p.Required, p.SchemaType, p.Example, p.DefaultValue, p.Description)).ToList(),
            dto.HasRequestBody,
            dto.RequestBodySchemaJson,
            dto.RequestBodyExample,
            dto.RequestBodyContentType,
            dto.RequestBodyRequired,
            responseSchemas,
            endpointContract?.ComponentSchemasJson);
    }
}
