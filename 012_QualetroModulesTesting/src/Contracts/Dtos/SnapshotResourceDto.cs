/*
 * One snapshot resource: its order number, resource type and id, and method and URL strings.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record SnapshotResourceDto(int Order, string ResourceType, string ResourceId, string Method, string Url);
