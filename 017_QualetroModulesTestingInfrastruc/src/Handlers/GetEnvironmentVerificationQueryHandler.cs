/*
 * Builds one verification summary per environment of a project from that environment's most
 * recently completed, non-deleted test run. The project's public id and organization id are first
 * resolved to an internal id through the projects context. Environments come from the projects
 * module, and test runs come from the testing context. Runs for all environments are loaded in one
 * query, reduced to one per environment in memory, then matched back onto the environment list, so
 * the result follows the environment order and length.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetEnvironmentVerification;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetEnvironmentVerificationQueryHandler
    : IQueryHandler<GetEnvironmentVerificationQuery, IReadOnlyList<EnvironmentVerificationDto>>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IProjectsModule _projectsModule;

    public GetEnvironmentVerificationQueryHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IProjectsModule projectsModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _projectsModule = projectsModule;
    }

    public async Task<IReadOnlyList<EnvironmentVerificationDto>> Handle(
        GetEnvironmentVerificationQuery request,
        CancellationToken cancellationToken)
    {
        // Both the public id and the organization id go into this lookup, and the resolved
        // internal id is what the environment query below takes.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var environments = await _projectsModule.GetEnvironmentsForProjectAsync(projectId, cancellationToken);

        // Returning early skips the test-run query for a project with no environments.
        if (environments.Count == 0)
            return [];

        // EF translates Contains on this list into an IN filter, so one round trip covers every
        // environment.
        var environmentIds = environments.Select(e => e.Id).ToList();

        // Per env: latest test run that has completed.
        // The runs are grouped in memory: picking the first of each group needs APPLY, which SQLite lacks.
        var latestPerEnvironment = (await _dbContext.TestRuns
            .AsNoTracking()
            .Where(r => r.EnvironmentId != null
                        && environmentIds.Contains(r.EnvironmentId.Value)
                        && r.CompletedAt != null
                        && !r.IsDeleted)
            .ToListAsync(cancellationToken))
            .GroupBy(r => r.EnvironmentId!.Value)
            .Select(g => g
                .OrderByDescending(r => r.CompletedAt)
                .Select(r => new
                {
                    EnvironmentId = g.Key,
                    r.PublicId,
                    r.CompletedAt,
                    r.Status,
                    r.BaselineVersionNumber,
                    r.CheckedVersionNumber,
                    r.PendingCases,
                })
                .First())
            .ToList();

        // Each group yields exactly one row, so keys are unique and ToDictionary cannot hit a
        // duplicate key.
        var byEnvironment = latestPerEnvironment.ToDictionary(r => r.EnvironmentId);

        return environments
            .Select(e =>
            {
                // An environment without a completed run still gets a row, with nulls and zero
                // pending cases.
                if (!byEnvironment.TryGetValue(e.Id, out var run))
                {
                    return new EnvironmentVerificationDto(e.PublicId, null, null, null, null, null, 0);
                }

                // Status is sent as its name in lower case, so a member named Passed would become
                // "passed".
                return new EnvironmentVerificationDto(
                    e.PublicId,
                    run.CompletedAt,
                    run.Status.ToString().ToLowerInvariant(),
                    run.PublicId,
                    run.BaselineVersionNumber,
                    run.CheckedVersionNumber,
                    run.PendingCases);
            })
            .ToList();
    }
}
