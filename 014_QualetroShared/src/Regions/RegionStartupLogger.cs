using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Qualetro.Shared.Regions;

/// <summary>
/// IHostedService that logs the running host's region once at startup, so deployment
/// drift (e.g., a swap that didn't update Qualetro__Region__Current) is visible in the logs
/// without operators hitting an HTTP endpoint.
/// </summary>
public class RegionStartupLogger : IHostedService
{
    private readonly IRegionContext _regionContext;
    private readonly ILogger<RegionStartupLogger> _logger;

    public RegionStartupLogger(IRegionContext regionContext, ILogger<RegionStartupLogger> logger)
    {
        _regionContext = regionContext;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Runs once at startup. A null domain is logged as "<unset>" so a missing setting shows up
        // in the logs instead of an empty value.
        _logger.LogInformation(
            "Qualetro region: {Region} (domain: {Domain})",
            _regionContext.CurrentRegion,
            _regionContext.RegionDomain ?? "<unset>");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
