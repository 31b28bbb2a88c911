/*
 * Returned after a snippet is created: its identifier and slug.
 */
namespace Qualetro.Modules.Documentation.Application.Commands.CreateDocSnippet;

public record CreateDocSnippetResult(Guid Id, string Slug);
