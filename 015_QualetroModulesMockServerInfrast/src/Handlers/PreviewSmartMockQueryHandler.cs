/*
 * Renders a smart-mock response body template for preview, without a real incoming request. It
 * resolves the project, then loads that project's first non-deleted mock server in the caller's
 * organisation. Next it loads the organisation's mock defaults, or builds in-memory defaults when
 * none are stored. Finally it runs the template through IResponseProcessor with a fixed
 * placeholder request. Both queries are no-tracking and nothing is written.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Queries.PreviewSmartMock;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class PreviewSmartMockQueryHandler : IQueryHandler<PreviewSmartMockQuery, PreviewSmartMockResultDto>
{
    private readonly MockServerDbContext _mockServerDbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IResponseProcessor _responseProcessor;

    public PreviewSmartMockQueryHandler(
        MockServerDbContext mockServerDbContext,
        ProjectsDbContext projectsDbContext,
        IResponseProcessor responseProcessor)
    {
        _mockServerDbContext = mockServerDbContext;
        _projectsDbContext = projectsDbContext;
        _responseProcessor = responseProcessor;
    }

    public async Task<PreviewSmartMockResultDto> Handle(PreviewSmartMockQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // An unknown or deleted server ends the preview with MOCK_SERVER_NOT_FOUND before any
        // template processing.
        var mockServer = await _mockServerDbContext.MockServers
            .AsNoTracking()
            .FirstOrDefaultAsync(m => m.ProjectId == projectId && m.OrganizationId == request.OrganizationId && !m.IsDeleted, cancellationToken);

        if (mockServer == null)
        {
            throw new NotFoundException("Mock server not found.", "MOCK_SERVER_NOT_FOUND");
        }

        // When the organisation has no defaults row, CreateDefault builds one that is never added
        // to the context, so it is not saved.
        var orgDefaults = await _mockServerDbContext.OrgMockServerDefaults
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken)
            ?? OrgMockServerDefaults.CreateDefault(request.OrganizationId);

        // A representative request context so {{request.*}} tokens resolve to placeholder values.
        var context = new RequestContext(
            Method: "GET",
            Path: "/preview",
            QueryParameters: new Dictionary<string, string>(),
            Headers: new Dictionary<string, string>(),
            PathParameters: new Dictionary<string, string>(),
            Body: string.Empty,
            FakerLocale: mockServer.GetEffectiveFakerLocale(orgDefaults),
            TimeFormat: mockServer.GetEffectiveDefaultTimeFormat(orgDefaults),
            TimeZone: mockServer.GetEffectiveDefaultTimeZone(orgDefaults));

        // The processed text is returned unchanged as the preview result.
        var processed = _responseProcessor.ProcessTemplate(request.ResponseBody, context);
        return new PreviewSmartMockResultDto(processed);
    }
}
