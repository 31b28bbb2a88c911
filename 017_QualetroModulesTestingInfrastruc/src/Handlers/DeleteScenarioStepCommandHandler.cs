/*
 * Marks a scenario step as deleted by the requesting user after finding it by public id among
 * steps not yet deleted, then saves the change.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.Testing.Application.Commands.DeleteScenarioStep;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class DeleteScenarioStepCommandHandler : ICommandHandler<DeleteScenarioStepCommand>
{
    private readonly TestingDbContext _dbContext;

    public DeleteScenarioStepCommandHandler(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(DeleteScenarioStepCommand request, CancellationToken cancellationToken)
    {
        var step = await _dbContext.ScenarioSteps
            .FirstOrDefaultAsync(st => st.PublicId == request.StepPublicId && !st.IsDeleted, cancellationToken);
        
        // A step that does not exist and one that is already deleted both produce this same error,
        // so a repeated delete request fails.
        if (step == null)
        {
            throw new NotFoundException("Scenario step not found.", "SCENARIO_STEP_NOT_FOUND");
        }

        step.Delete(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
