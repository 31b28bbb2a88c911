/*
 * Fetches the smart-mock matching rules for one mock server within an organization; built-in
 * matching defaults to enabled.
 */
using Qualetro.Modules.MockServer.Domain.Models;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

public interface ISmartMockRuleProvider
{
    Task<IReadOnlyList<SmartMockMatchingRule>> GetRulesForMockServerAsync(
        long mockServerId,
        long organizationId,
        bool builtInMatchingEnabled = true,
        CancellationToken ct = default);
}
