/*
 * Response record that carries a list of doc tree node DTOs.
 */
namespace Qualetro.Modules.Documentation.Application.Queries.GetDocTree;

public record DocTreeResponse(List<DocTreeNodeDto> Items);
