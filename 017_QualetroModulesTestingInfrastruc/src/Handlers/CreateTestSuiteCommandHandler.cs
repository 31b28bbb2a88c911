/*
 * Creates a test suite under a project. The project's internal id is found from its public id and
 * the caller's organization. Tags are stored as a JSON string, the suite is saved, and a detail
 * DTO is built for a suite with no test cases yet.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.CreateTestSuite;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class CreateTestSuiteCommandHandler : ICommandHandler<CreateTestSuiteCommand, TestSuiteDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public CreateTestSuiteCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<TestSuiteDetailDto> Handle(CreateTestSuiteCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // A null or empty tag array is stored as null rather than "[]". For example,
        // ["smoke","api"] is stored as the JSON text ["smoke","api"].
        string? tagsJson = request.Tags is { Length: > 0 }
            ? JsonSerializer.Serialize(request.Tags)
            : null;

        var testSuite = TestSuite.Create(
            projectId,
            request.Name,
            request.Description,
            tagsJson);

        testSuite.SetCreated(request.CreatorUserId);

        _dbContext.TestSuites.Add(testSuite);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Tags are echoed from the request, not parsed back, so an empty array comes back empty
        // even though null was stored. AuthMode is returned as its enum name in lower case. A new
        // suite has no cases, so the case list is empty and the trailing fields are null.
        return new TestSuiteDetailDto(
            testSuite.PublicId,
            testSuite.Name,
            testSuite.Description,
            request.Tags,
            testSuite.AuthMode.ToString().ToLowerInvariant(),
            null,
            Array.Empty<TestCaseDto>(),
            testSuite.CreatedAt,
            testSuite.ModifiedAt,
            null,
            null,
            null,
            null,
            null,
            null);
    }
}
