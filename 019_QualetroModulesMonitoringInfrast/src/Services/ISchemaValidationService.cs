/*
 * Contract for validating a check's response body and status code, given the check and its
 * monitor, into a SchemaValidationResult.
 */
using System.Threading.Tasks;
using System.Threading;
using Qualetro.Modules.Monitoring.Domain.Entities;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public interface ISchemaValidationService
{
    Task<SchemaValidationResult> ValidateResponseAsync(MonitorCheck check, Qualetro.Modules.Monitoring.Domain.Entities.Monitor monitor, string responseBody, int statusCode, CancellationToken ct = default);
}
