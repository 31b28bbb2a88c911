using Microsoft.Extensions.Hosting;

namespace Qualetro.Mcp.Infrastructure;

/// <summary>
/// Removes sessions from the <see cref="McpSessionStore"/> that have been idle for 30 minutes,
/// checking every 5 minutes, so the context of closed connections does not pile up.
/// </summary>
public sealed class McpSessionCleanupService(McpSessionStore sessionStore) : BackgroundService
{
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(Interval);
        while (await timer.WaitForNextTickAsync(stoppingToken))
            sessionStore.CleanupIdleSessions(IdleTimeout);
    }
}
