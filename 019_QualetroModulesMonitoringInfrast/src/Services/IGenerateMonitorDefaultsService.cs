using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Application.Services;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public interface IGenerateMonitorDefaultsService
{
    /// <param name="basePath">API base path from spec servers (e.g. "/api/v1"). Prepended to endpoint path only.</param>
    MonitorDefaults GenerateDefaults(
        EndpointMonitoringInfoDto endpoint,
        string baseUrl,
        int defaultIntervalSeconds = 300,
        int defaultTimeoutSeconds = 30,
        Dictionary<string, string> pathParameterValues = null,
        string basePath = null);
}
