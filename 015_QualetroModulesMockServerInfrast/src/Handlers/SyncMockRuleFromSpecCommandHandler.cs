using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.MockServer.Application.Commands.SyncMockRuleFromSpec;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Threading;
using System.Threading.Tasks;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class SyncMockRuleFromSpecCommandHandler : ICommandHandler<SyncMockRuleFromSpecCommand, SyncMockRuleFromSpecResultDto>
{
    private readonly MockServerDbContext _mockServerDbContext;
    private readonly IApiDesignModule _apiDesignModule;
    private readonly IMockResponseBodyGenerator _bodyGenerator;
    private readonly ILiveDraftProjectionCache _projectionCache;
    private readonly IArtifactSyncReviewQueue _reviewQueue;

    public SyncMockRuleFromSpecCommandHandler(
        MockServerDbContext mockServerDbContext,
        IApiDesignModule apiDesignModule,
        IMockResponseBodyGenerator bodyGenerator,
        ILiveDraftProjectionCache projectionCache,
        IArtifactSyncReviewQueue reviewQueue)
    {
        _mockServerDbContext = mockServerDbContext;
        _apiDesignModule = apiDesignModule;
        _bodyGenerator = bodyGenerator;
        _projectionCache = projectionCache;
        _reviewQueue = reviewQueue;
    }

    public async Task<SyncMockRuleFromSpecResultDto> Handle(SyncMockRuleFromSpecCommand request, CancellationToken cancellationToken)
    {
        // The rule is loaded tracked because it is mutated and saved below. Include supplies
        // MockServer, which both the organization filter and the body generator need.
        var rule = await _mockServerDbContext.MockRules
            .Include(r => r.MockServer)
            .FirstOrDefaultAsync(r => r.PublicId == request.RulePublicId
                                      && r.MockServer.OrganizationId == request.OrganizationId
                                      && !r.IsDeleted, cancellationToken);

        if (rule is null)
        {
            throw new NotFoundException("Mock rule not found.", "MOCK_RULE_NOT_FOUND");
        }

        // A null SourceEndpointId marks a rule that was not generated from a spec, so there is no
        // endpoint whose contract could be looked up.
        if (rule.SourceEndpointId is null)
        {
            throw new ValidationException("This rule was not auto-generated from an API specification and cannot be synced.", "NO_SOURCE_ENDPOINT");
        }

        var baseline = await _apiDesignModule.GetLatestPublishedContractForEndpointAsync(
            rule.SourceEndpointId.Value, cancellationToken);

        // There are two failure cases: no published version exists at all, or the latest published
        // version lacks this endpoint. In the second case, VersionNumber names that version in the
        // message, for example v3.
        if (!baseline.HasBaseline)
        {
            throw new ValidationException("There is no published spec version to sync this rule against.", "NO_PUBLISHED_VERSION");
        }

        if (baseline.Contract is null)
        {
            throw new ValidationException($"The source endpoint no longer exists in version v{baseline.VersionNumber}. Re-create the rule from a current spec endpoint.", "ENDPOINT_MISSING_IN_VERSION");
        }

        // A contract with no version id is reported with the same code as a missing published
        // version.
        long newSpecVersionId = baseline.Contract.SpecVersionId
            ?? throw new ValidationException("The latest published endpoint is missing version information.", "NO_PUBLISHED_VERSION");

        // The source ids are moved to the baseline's endpoint and version. Later draft-change and
        // deprecation events look rules up by exactly these ids.
        rule.SetSourceEndpoint(baseline.Contract.Id);
        rule.SetSourceSpecVersion(newSpecVersionId);

        var generatedBody = await _bodyGenerator.GenerateForEndpointAsync(baseline.Contract.Id, rule.MockServer, cancellationToken);
        // Status code, content type and headers are passed back unchanged. Only the body is
        // swapped for the generated one, which is passed even when null.
        rule.UpdateResponse(
            rule.ResponseStatusCode,
            rule.ResponseContentType,
            rule.ResponseHeaders,
            generatedBody);
        // Dynamic mode is switched on only when a body was generated. The rule's conditional
        // responses and error-simulation settings are passed through unchanged.
        if (generatedBody is not null)
        {
            rule.UpdateDynamicSettings(
                isDynamic: true,
                conditionalResponsesJson: rule.ConditionalResponsesJson,
                errorSimulation: rule.ErrorSimulation,
                errorSimulationProbability: rule.ErrorSimulationProbability);
        }
        // These flag changes and the updates above are all persisted by the single SaveChanges
        // call that follows.
        rule.ClearStale();
        rule.ClearResponseBodyCustomized();
        rule.SetModified(request.ModifierUserId);
        await _mockServerDbContext.SaveChangesAsync(cancellationToken);

        // Cache invalidation and review resolution come after the save, so if the save throws,
        // neither of them happens.
        _projectionCache.InvalidateVersion(newSpecVersionId);
        await _reviewQueue.ResolveForArtifactAsync(
            ArtifactSurface.MockRule,
            rule.PublicId,
            request.ModifierUserId,
            cancellationToken);

        // The result reports the published version number the rule was synced against.
        return new SyncMockRuleFromSpecResultDto(baseline.VersionNumber);
    }
}
