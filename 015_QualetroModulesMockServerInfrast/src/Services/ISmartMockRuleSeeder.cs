/*
 * Seeds built-in rules for a mock server; only the async form also takes an organization.
 */
namespace Qualetro.Modules.MockServer.Infrastructure.Services;

public interface ISmartMockRuleSeeder
{
    void SeedBuiltInRules(long mockServerId, long creatorUserId);
    Task SeedBuiltInRulesAsync(long mockServerId, long creatorUserId, long organizationId, CancellationToken ct = default);
}
