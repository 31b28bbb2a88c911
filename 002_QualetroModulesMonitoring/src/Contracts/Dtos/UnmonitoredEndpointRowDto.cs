/*
 * One endpoint row, given by its public id, path, HTTP method and operation id.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record UnmonitoredEndpointRowDto(
    Guid EndpointPublicId,
    string Path,
    string Method,
    string OperationId);
