/*
 * Deletes a test scenario together with its steps, loading the steps in the same query so each is
 * marked deleted by the requesting user before one save.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.Testing.Application.Commands.DeleteTestScenario;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class DeleteTestScenarioCommandHandler : ICommandHandler<DeleteTestScenarioCommand>
{
    private readonly TestingDbContext _dbContext;

    public DeleteTestScenarioCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteTestScenarioCommand request, CancellationToken cancellationToken)
    {
        // Include loads the steps with the scenario, so the loop below can mark them without a
        // separate query.
        var scenario = await _dbContext.TestScenarios
            .Include(s => s.Steps)
            .FirstOrDefaultAsync(s => s.PublicId == request.ScenarioPublicId && !s.IsDeleted, cancellationToken);

        if (scenario == null)
        {
            throw new NotFoundException("Test scenario not found.", "TEST_SCENARIO_NOT_FOUND");
        }

        // Steps and scenario are marked in memory first and written together, so either all are
        // saved or, if saving fails, none are.
        foreach (var step in scenario.Steps)
        {
            step.Delete(request.UserId);
        }
        scenario.Delete(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
