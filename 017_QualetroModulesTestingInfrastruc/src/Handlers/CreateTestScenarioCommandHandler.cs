/*
 * Creates a test scenario in a project and returns it as a detail DTO with no steps. The project's
 * internal id is obtained from the projects module's context using the project's public id and the
 * organization id. The scenario name is then checked for uniqueness in that project before the
 * scenario is stored with its tags as JSON.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.CreateTestScenario;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class CreateTestScenarioCommandHandler : ICommandHandler<CreateTestScenarioCommand, TestScenarioDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public CreateTestScenarioCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<TestScenarioDetailDto> Handle(
        CreateTestScenarioCommand request,
        CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Names must be unique among a project's non-deleted scenarios, so the name of a deleted
        // scenario can be reused.
        var duplicateExists = await _dbContext.TestScenarios
            .AnyAsync(s => s.ProjectId == projectId
                        && s.Name == request.Name
                        && !s.IsDeleted, cancellationToken);

        if (duplicateExists)
            throw new ConflictException($"A test scenario with the name '{request.Name}' already exists in this project.", "SCENARIO_NAME_DUPLICATE");

        // Null or empty tag arrays are stored as null, so a tag list holding smoke becomes a JSON
        // array while an empty list stores nothing.
        var tagsJson = request.Tags is { Length: > 0 }
            ? JsonSerializer.Serialize(request.Tags)
            : null;

        var scenario = TestScenario.Create(projectId, request.Name, request.Description, tagsJson, default);
        scenario.SetCreated(request.CreatorUserId);

        _dbContext.TestScenarios.Add(scenario);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Tags echo the request, so an empty array is returned as empty even though null was
        // stored; Steps is empty because a new scenario has none.
        return new TestScenarioDetailDto(
            Id: scenario.PublicId,
            Name: scenario.Name,
            Description: scenario.Description,
            Tags: request.Tags,
            Steps: Array.Empty<ScenarioStepDto>(),
            CreatedAt: scenario.CreatedAt,
            ModifiedAt: scenario.ModifiedAt);
    }
}
