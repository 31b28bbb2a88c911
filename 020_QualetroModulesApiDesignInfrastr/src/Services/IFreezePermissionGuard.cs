/*
 * Async permission checks for freezing into a named environment and for publishing, with no return
 * value.
 */
namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public interface IFreezePermissionGuard
{
    Task EnsureCanFreezeAsync(string environmentName, CancellationToken cancellationToken = default);
    Task EnsureCanPublishAsync(CancellationToken cancellationToken = default);
}
