/*
 * Wraps the page summaries that answer GetDocPagesQuery in a mutable List rather than a read-only
 * one.
 */
namespace Qualetro.Modules.Documentation.Application.Queries.GetDocPages;

public record GetDocPagesResult(List<DocPageSummaryDto> Pages);
