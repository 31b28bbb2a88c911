/*
 * Result of CreateDocumentationCommand: an identifier, a version number and a separate version
 * identifier.
 */
namespace Qualetro.Modules.Documentation.Application.Commands.CreateDocumentation;

public record CreateDocumentationResult(Guid Id, int VersionNumber, Guid VersionId);
