/*
 * Updates a scenario step's enabled flag, condition and, optionally, the test case it runs. When
 * the caller supplies a row version, the update uses optimistic concurrency. The step is loaded
 * with its scenario, test case and suite, so the DTO can be built without another query when the
 * test case is not replaced.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.UpdateScenarioStep;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class UpdateScenarioStepCommandHandler(
    TestingDbContext dbContext)
    : ICommandHandler<UpdateScenarioStepCommand, ScenarioStepDto>
{
    public async Task<ScenarioStepDto> Handle(UpdateScenarioStepCommand request, CancellationToken cancellationToken)
    {
        var step = await dbContext.ScenarioSteps
            .Include(st => st.TestScenario)
            .Include(st => st.TestCase)
            .ThenInclude(tc => tc.TestSuite)
            .FirstOrDefaultAsync(st =>
                st.PublicId == request.StepPublicId && !st.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Scenario step not found.", "SCENARIO_STEP_NOT_FOUND");

        var testCaseId = step.TestCaseId;
        var testCase = step.TestCase;

        if (request.TestCasePublicId.HasValue)
        {
            // A replacement test case must be live and belong to a suite in the same project as
            // the step's scenario. Otherwise the request fails as not found.
            testCase = await dbContext.TestCases
                .Include(tc => tc.TestSuite)
                .FirstOrDefaultAsync(tc =>
                    tc.PublicId == request.TestCasePublicId.Value && !tc.IsDeleted &&
                    tc.TestSuite.ProjectId == step.TestScenario.ProjectId, cancellationToken)
                ?? throw new NotFoundException("Test case not found.", "TEST_CASE_NOT_FOUND");
            testCaseId = testCase.Id;
        }

        // A null IsEnabled or ConditionJson keeps the current value, so this path cannot clear an
        // existing condition back to null.
        step.Update(
            testCaseId,
            request.IsEnabled ?? step.IsEnabled,
            request.ConditionJson ?? step.ConditionJson);

        step.SetModified(request.UserId);

        if (request.ExpectedRowVersion != null)
            dbContext.Entry(step).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;
            
        await dbContext.SaveChangesAsync(cancellationToken);

        return new ScenarioStepDto(
            step.PublicId,
            testCase?.PublicId,
            testCase?.Name,
            testCase?.TestSuite?.Name,
            step.Order,
            step.IsEnabled,
            step.ConditionJson,
            step.StepType,
            step.WaitDurationMs,
            step.CreatedAt,
            Convert.ToBase64String(step.RowVersion));
    }
}
