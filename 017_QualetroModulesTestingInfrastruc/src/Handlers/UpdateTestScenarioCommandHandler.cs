/*
 * Updates a test scenario's name, description and tags, and returns the scenario with its steps.
 * Handle loads the live scenario with its non-deleted steps in order, each with its test case and
 * that case's suite. It rejects a name already used by another live scenario in the same project,
 * stores the tags as JSON, stamps the modifier and saves. An expected row version from the caller
 * replaces the tracked original first. The step list is mapped from the entities loaded before the
 * save.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.UpdateTestScenario;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class UpdateTestScenarioCommandHandler
    : ICommandHandler<UpdateTestScenarioCommand, TestScenarioDetailDto>
{
    private readonly TestingDbContext _dbContext;

    public UpdateTestScenarioCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<TestScenarioDetailDto> Handle(
        UpdateTestScenarioCommand request,
        CancellationToken cancellationToken)
    {
        var scenario = await _dbContext.TestScenarios
            .AsSplitQuery()
            .Include(s => s.Steps.Where(st => !st.IsDeleted).OrderBy(st => st.Order))
            .ThenInclude(st => st.TestCase)
            .ThenInclude(tc => tc.TestSuite)
            .FirstOrDefaultAsync(s =>
                s.PublicId == request.ScenarioPublicId && !s.IsDeleted,
                cancellationToken);

        if (scenario is null)
        {
            throw new NotFoundException(
                "Test scenario not found.", "TEST_SCENARIO_NOT_FOUND");
        }

        // Unlike the data set handler, this check runs even when the name is unchanged. Excluding
        // the scenario's own Id stops it from clashing with itself.
        var nameDuplicate = await _dbContext.TestScenarios
            .AnyAsync(s =>
                s.ProjectId == scenario.ProjectId
                && s.Name == request.Name
                && s.Id != scenario.Id
                && !s.IsDeleted,
                cancellationToken);

        if (nameDuplicate)
        {
            throw new ConflictException(
                $"A test scenario with the name '{request.Name}' already exists in this project.",
                "SCENARIO_NAME_DUPLICATE");
        }

        // A null or empty tag array is stored as null rather than '[]', yet the response returns
        // request.Tags exactly as sent.
        var tagsJson = request.Tags is { Length: > 0 }
            ? JsonSerializer.Serialize(request.Tags)
            : null;

        scenario.Update(request.Name, request.Description, tagsJson);
        scenario.SetModified(request.UserId);

        if (request.ExpectedRowVersion is not null)
        {
            var entry = _dbContext.Entry(scenario);
            entry.Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Null-conditionals let a step with no linked test case, or a case with no suite, map to
        // null ids and names instead of throwing.
        var stepDtos = scenario.Steps
            .Select(st => new ScenarioStepDto(
                st.PublicId,
                st.TestCase?.PublicId,
                st.TestCase?.Name,
                st.TestCase?.TestSuite?.Name,
                st.Order,
                st.IsEnabled,
                st.ConditionJson,
                st.StepType,
                st.WaitDurationMs,
                st.CreatedAt,
                RowVersion: Convert.ToBase64String(st.RowVersion)))
            .ToList();

        return new TestScenarioDetailDto(
            scenario.PublicId,
            scenario.Name,
            scenario.Description,
            request.Tags,
            stepDtos,
            scenario.CreatedAt,
            scenario.ModifiedAt,
            RowVersion: Convert.ToBase64String(scenario.RowVersion));
    }
}
