/*
 * Appends a wait step, which has no linked test case, to the end of a test scenario and returns it
 * as a ScenarioStepDto. It uses the same scenario lookup, NotFoundException and next-order rule as
 * adding a test-case step. There is no project check because no test case is involved. The step is
 * saved before the DTO is built.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.Testing.Application.Commands.AddWaitStep;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class AddWaitStepCommandHandler : ICommandHandler<AddWaitStepCommand, ScenarioStepDto>
{
    private readonly TestingDbContext _dbContext;

    public AddWaitStepCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<ScenarioStepDto> Handle(AddWaitStepCommand request, CancellationToken cancellationToken)
    {
        // Only non-deleted steps are loaded, so deleted steps never raise the next order.
        var scenario = await _dbContext.TestScenarios
            .Include(s => s.Steps.Where(st => !st.IsDeleted))
            .FirstOrDefaultAsync(s => s.PublicId == request.ScenarioPublicId && !s.IsDeleted, cancellationToken);

        if (scenario is null)
        {
            throw new NotFoundException("Test scenario not found.", "TEST_SCENARIO_NOT_FOUND");
        }

        // With existing orders 0 and 2 the wait step gets 3. An empty scenario gives -1 + 1 = 0.
        var maxOrder = scenario.Steps.Any() ? scenario.Steps.Max(st => st.Order) : -1;

        var step = ScenarioStep.CreateWaitStep(
            scenario.Id,
            maxOrder + 1,
            request.WaitDurationMs,
            request.IsEnabled,
            request.ConditionJson);
        step.SetCreated(request.UserId);

        _dbContext.ScenarioSteps.Add(step);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The three nulls fill the test case id, test case name and suite name slots, since a wait
        // step has no test case.
        return new ScenarioStepDto(
            step.PublicId,
            null,
            null,
            null,
            step.Order,
            step.IsEnabled,
            step.ConditionJson,
            step.StepType,
            step.WaitDurationMs,
            step.CreatedAt,
            null
        );
    }
}
