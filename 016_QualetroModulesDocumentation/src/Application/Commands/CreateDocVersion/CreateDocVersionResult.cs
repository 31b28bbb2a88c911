/*
 * Result returned for CreateDocVersionCommand: an identifier and a version number.
 */
namespace Qualetro.Modules.Documentation.Application.Commands.CreateDocVersion;

public record CreateDocVersionResult(Guid Id, int VersionNumber);
