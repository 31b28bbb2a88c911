/*
 * Lists the consumers of a fixture. The handler resolves the project public id within the
 * organization to its internal id, throwing not-found if that fails, and then delegates the search
 * to the testing module.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetFixtureUsedBy;
using Qualetro.Modules.Testing.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Modules;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

/// <summary>
/// Löst vor der Konsumenten-Suche die interne ProjectId auf.
/// </summary>
public sealed class GetFixtureUsedByQueryHandler : IQueryHandler<GetFixtureUsedByQuery, IReadOnlyList<FixtureConsumerDto>>
{
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ITestingModule _testingModule;

    public GetFixtureUsedByQueryHandler(ProjectsDbContext projectsDbContext, ITestingModule testingModule)
    {
        _projectsDbContext = projectsDbContext;
        _testingModule = testingModule;
    }

    public async Task<IReadOnlyList<FixtureConsumerDto>> Handle(
        GetFixtureUsedByQuery request, CancellationToken cancellationToken)
    {
        // This extension takes the public id before the organization id, which is the reverse of
        // FixtureHandlerHelpers.ResolveProjectIdAsync. A null result becomes a not-found error
        // that names the project.
        var projectId = await _projectsDbContext.TryResolveProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken)
            ?? throw new NotFoundException($"Project {request.ProjectPublicId} not found.", "PROJECT_NOT_FOUND");

        return await _testingModule.FindFixtureConsumersAsync(projectId, request.FixturePublicId, cancellationToken);
    }
}
