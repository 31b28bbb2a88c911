/*
 * Runs as a background job after a spec is published. It resolves the spec's internal id from its
 * public id, computes schema drift across the checked test cases and logs the counts. When drift
 * is found, it publishes a drift event through the mediator. Any exception is logged and rethrown,
 * so the failure reaches Hangfire and the retry setting on the class applies.
 */
using Hangfire;
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Events;
using Qualetro.Modules.Testing.Infrastructure.Handlers;

namespace Qualetro.Modules.Testing.Infrastructure.Jobs;

/// <summary>
/// Hangfire job that checks drift when a spec is published.
/// Notifies users whose test cases are affected.
/// </summary>
[AutomaticRetry(Attempts = 2)]
public sealed class SpecPublishedTestDriftJob
{
    private readonly IApiDesignModule _apiDesignModule;
    private readonly BatchSchemaDriftService _driftService;
    private readonly IMediator _mediator;
    private readonly ILogger<SpecPublishedTestDriftJob> _logger;

    public SpecPublishedTestDriftJob(
        IApiDesignModule apiDesignModule,
        BatchSchemaDriftService driftService,
        IMediator mediator,
        ILogger<SpecPublishedTestDriftJob> logger)
    {
        _apiDesignModule = apiDesignModule;
        _driftService = driftService;
        _mediator = mediator;
        _logger = logger;
    }

    public async Task ExecuteAsync(
        long organizationId,
        long? projectId,
        long actorUserId,
        string actorUserName,
        Guid specPublicId,
        string specName,
        CancellationToken cancellationToken)
    {
        try
        {
            var specId = await _apiDesignModule.GetSpecIdByPublicIdAsync(specPublicId, cancellationToken);
            // A missing spec ends the job normally rather than throwing, so it is logged once and
            // not retried.
            if (specId is null)
            {
                _logger.LogWarning(
                    "Spec {SpecPublicId} not found, skipping drift check",
                    specPublicId);
                return;
            }

            var driftResult = await _driftService.ComputeAsync(specId.Value, cancellationToken);
            var result = driftResult.Result;

            _logger.LogInformation(
                "Spec.published drift check for {SpecName}: {WithDrift} of {Total} test cases have drift",
                specName,
                result.WithDrift,
                result.TotalChecked);

            // Emit domain event for notification pipeline
            if (result.WithDrift > 0 && projectId is not null)
            {
                // This runs only when at least one test case drifted and a project id was given;
                // with a null project id nothing is published even if drift exists. The event
                // carries both the drifted and the checked counts, for example 3 of 20.
                await _mediator.Publish(SchemaDriftLifecycleEvent.SchemaDriftDetected(
                    organizationId, projectId.Value, actorUserId, actorUserName,
                    specPublicId, specName, result.WithDrift, result.TotalChecked), cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error checking test case drift for spec.published: {SpecName}",
                specName);
            throw; // Hangfire will retry
        }
    }
}
