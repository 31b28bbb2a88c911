/*
 * Result of CreateOrgDocTemplateCommand, holding a single Guid identifier.
 */
namespace Qualetro.Modules.Documentation.Application.Commands.CreateOrgDocTemplate;

public record CreateOrgDocTemplateResult(Guid Id);
