/*
 * Runs a single test case for a seed by sending an ExecuteTestCaseCommand through MediatR and
 * returning the handler's result unchanged.
 */
using MediatR;
using Qualetro.Modules.Testing.Application.Commands.ExecuteTestCase;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Seeds;

public class SeedTestCaseExecutor : ISeedTestCaseExecutor
{
    private readonly IMediator _mediator;

    public SeedTestCaseExecutor(IMediator mediator)
    {
        _mediator = mediator;
    }

    public Task<TestCaseExecutionResultDto> ExecuteAsync(
        SeedExecutionContext context,
        Guid testCasePublicId,
        IReadOnlyDictionary<string, string> runtimeVariables,
        CancellationToken cancellationToken)
    {
        // Organization, project, environment and user come from the seed context, the runtime
        // variables pass through as given, and the two trailing arguments are left null.
        return _mediator.Send(new ExecuteTestCaseCommand(
            context.OrganizationId,
            context.ProjectPublicId,
            testCasePublicId,
            context.EnvironmentPublicId,
            context.UserId,
            runtimeVariables,
            null,
            null), cancellationToken);
    }
}
