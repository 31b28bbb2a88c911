/*
 * Bundles graph nodes, edges and generation metadata into one immutable record.
 */
namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

public record DependencyGraphDto(
    IReadOnlyList<GraphNodeDto> Nodes,
    IReadOnlyList<GraphEdgeDto> Edges,
    GraphGenerationMetaDto Meta);
