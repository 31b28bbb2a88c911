/*
 * Loads one scenario that is not soft-deleted by its public id, without change tracking, and maps
 * it into a detail DTO. If nothing matches, it throws NotFoundException. The DTO includes the
 * scenario's non-deleted steps in order, with each step's test case and suite names. Tags stored
 * as a JSON string array are deserialized. The folder's public id is read in a second query, and
 * only when the scenario has a folder id.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Queries.GetTestScenarioById;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using System.Text.Json;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetTestScenarioByIdQueryHandler
    : IQueryHandler<GetTestScenarioByIdQuery, TestScenarioDetailDto>
{
    private readonly TestingDbContext _dbContext;

    public GetTestScenarioByIdQueryHandler(TestingDbContext dbContext) => _dbContext = dbContext;

    public async Task<TestScenarioDetailDto> Handle(
        GetTestScenarioByIdQuery request,
        CancellationToken cancellationToken)
    {
        // The filtered include drops soft-deleted steps and sorts them by Order. AsSplitQuery
        // loads the steps, test cases and suites with separate SQL queries rather than one wide
        // join.
        var scenario = await _dbContext.TestScenarios
            .AsNoTracking()
            .Include(s => s.Steps.Where(st => !st.IsDeleted).OrderBy(st => st.Order))
                .ThenInclude(st => st.TestCase)
                    .ThenInclude(tc => tc.TestSuite)
            .AsSplitQuery()
            .FirstOrDefaultAsync(s => s.PublicId == request.ScenarioPublicId && !s.IsDeleted, cancellationToken);

        if (scenario is null)
            throw new NotFoundException("Test scenario not found.", "TEST_SCENARIO_NOT_FOUND");

        var stepDtos = scenario.Steps.Select(st => new ScenarioStepDto(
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
            Convert.ToBase64String(st.RowVersion)
        )).ToList();

        // Null or empty Tags gives null, not an empty array. Tags that are not valid JSON make
        // Deserialize throw JsonException here.
        var tags = string.IsNullOrEmpty(scenario.Tags)
            ? null
            : JsonSerializer.Deserialize<string[]>(scenario.Tags);

        Guid? scenarioFolderPublicId = null;

        if (scenario.ScenarioFolderId.HasValue)
        {
            // The cast to Guid? makes a missing folder row yield null instead of Guid.Empty.
            scenarioFolderPublicId = await _dbContext.ScenarioFolders
                .AsNoTracking()
                .Where(f => f.Id == scenario.ScenarioFolderId.Value)
                .Select(f => (Guid?)f.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        return new TestScenarioDetailDto(
            scenario.PublicId,
            scenario.Name,
            scenario.Description,
            tags,
            stepDtos,
            scenario.CreatedAt,
            scenario.ModifiedAt,
            Convert.ToBase64String(scenario.RowVersion),
            scenarioFolderPublicId);
    }
}
