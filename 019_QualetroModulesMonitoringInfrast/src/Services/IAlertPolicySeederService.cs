/*
 * Declares one asynchronous call that ensures default alert policies exist for an organization and
 * project, given a user id.
 */
namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public interface IAlertPolicySeederService
{
    Task EnsureDefaultPoliciesAsync(
        long organizationId,
        long projectId,
        long userId,
        CancellationToken ct = default);
}
