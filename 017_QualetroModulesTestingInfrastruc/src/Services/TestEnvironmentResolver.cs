/*
 * Turns an optional environment public id into that environment's internal id, checked against the
 * project that owns a given test case or suite. No environment id gives null, and so does a test
 * case or suite that is missing or soft-deleted. An environment that the projects module cannot
 * find in that project raises NotFoundException.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public class TestEnvironmentResolver : ITestEnvironmentResolver
{
    private readonly TestingDbContext _dbContext;
    private readonly IProjectsModule _projectsModule;

    public TestEnvironmentResolver(
        TestingDbContext dbContext,
        IProjectsModule projectsModule)
    {
        _dbContext = dbContext;
        _projectsModule = projectsModule;
    }

    public async Task<long?> ResolveForTestCaseAsync(
        Guid testCasePublicId, Guid? environmentPublicId,
        CancellationToken cancellationToken = default)
    {
        if (environmentPublicId is null) return null;

        // The cast to long? makes a missing row yield null instead of 0, which BindAsync then
        // returns as null without a lookup.
        var projectId = await _dbContext.TestCases
            .AsNoTracking()
            .Where(tc => tc.PublicId == testCasePublicId && !tc.IsDeleted)
            .Select(tc => (long?)tc.TestSuite.ProjectId)
            .FirstOrDefaultAsync(cancellationToken);

        return await BindAsync(projectId, environmentPublicId.Value, cancellationToken);
    }

    public async Task<long?> ResolveForSuiteAsync(
        Guid testSuitePublicId, Guid? environmentPublicId,
        CancellationToken cancellationToken = default)
    {
        if (environmentPublicId is null) return null;

        var projectId = await _dbContext.TestSuites
            .AsNoTracking()
            .Where(s => s.PublicId == testSuitePublicId && !s.IsDeleted)
            .Select(s => (long?)s.ProjectId)
            .FirstOrDefaultAsync(cancellationToken);

        return await BindAsync(projectId, environmentPublicId.Value, cancellationToken);
    }

    private async Task<long?> BindAsync(long? projectId, Guid environmentPublicId, CancellationToken cancellationToken)
    {
        if (projectId is null) return null;

        var env = await _projectsModule.GetEnvironmentInProjectAsync(
            projectId.Value, environmentPublicId, cancellationToken);

        if (env is null)
            throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

        return env.Id;
    }
}
