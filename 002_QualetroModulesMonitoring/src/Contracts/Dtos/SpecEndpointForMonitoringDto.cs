/*
 * Describes one spec endpoint for monitoring: its path, method, path parameters and response
 * schema flag.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// ExistingMonitorId defaults to null, so callers may leave out this last positional argument.
/// </summary>
public record SpecEndpointForMonitoringDto(
    Guid EndpointPublicId,
    string Path,
    string HttpMethod,
    string? OperationId,
    string? Summary,
    bool HasPathParameters,
    IReadOnlyList<string> PathParameters,
    bool HasResponseSchema,
    Guid? ExistingMonitorId = null);
