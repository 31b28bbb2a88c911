using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Modules;

namespace Qualetro.Modules.MockServer.Contracts;

/// <summary>
/// Public contract of the MockServer module, consumed by other modules through DI.
/// </summary>
public interface IMockServerModule
{
    /// <summary>
    /// Returns every mock-rule consumer in the project that uses the named fixture.
    /// </summary>
    Task<IReadOnlyList<FixtureConsumerDto>> FindFixtureConsumersAsync(
        long projectId, string fixtureName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the mock servers of the organization offered to cross-project discovery.
    /// </summary>
    Task<IReadOnlyList<MockServerForDiscoveryDto>> GetMockServersForDiscoveryAsync(
        long organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds an AI-facing summary of a single mock rule.
    /// </summary>
    Task<MockRuleAiContextDto> GetMockRuleAiContextAsync(
        Guid rulePublicId,
        long projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the drifted mock rules of the organization tied to the given spec.
    /// </summary>
    Task<IReadOnlyList<MockRuleDriftRowDto>> GetDriftedMockRulesForSpecAsync(
        long organizationId,
        long specId,
        CancellationToken cancellationToken = default);
}
