/*
 * Returned after a page is created: its identifier and slug.
 */
namespace Qualetro.Modules.Documentation.Application.Commands.CreateDocPage;

public record CreateDocPageResult(Guid Id, string Slug);
