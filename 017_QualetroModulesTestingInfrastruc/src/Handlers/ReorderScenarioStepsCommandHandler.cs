/*
 * Rewrites the order of a scenario's live steps to match each id's position in the request, then
 * persists everything in one save. The scenario and its non-deleted steps are loaded together and
 * indexed by public id. Each requested id is looked up and given its zero-based index, so [B, A]
 * gives B 0 and A 1. An id outside that set throws before anything is saved.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Application.Commands.ReorderScenarioSteps;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class ReorderScenarioStepsCommandHandler : ICommandHandler<ReorderScenarioStepsCommand>
{
    private readonly TestingDbContext _dbContext;

    public ReorderScenarioStepsCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(ReorderScenarioStepsCommand request, CancellationToken cancellationToken)
    {
        var scenario = await _dbContext.TestScenarios
            .Include(s => s.Steps.Where(st => !st.IsDeleted))
            .FirstOrDefaultAsync(s => s.PublicId == request.ScenarioPublicId && !s.IsDeleted, cancellationToken);

        if (scenario is null)
        {
            throw new NotFoundException("Test scenario not found.", "TEST_SCENARIO_NOT_FOUND");
        }

        // Steps left out of the request keep their previous order, and a repeated id ends with its
        // last index.
        var stepsById = scenario.Steps.ToDictionary(st => st.PublicId);

        for (var i = 0; i < request.OrderedStepIds.Length; i++)
        {
            var stepId = request.OrderedStepIds[i];
            if (!stepsById.TryGetValue(stepId, out var step))
            {
                throw new NotFoundException($"Scenario step {stepId} not found in scenario.", "SCENARIO_STEP_NOT_IN_SCENARIO");
            }

            step.UpdateOrder(i);
            step.SetModified(request.UserId);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
