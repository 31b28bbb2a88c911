/*
 * Record identifying an endpoint by its HTTP method and path.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record EndpointOrderDto(string Method, string Path);
