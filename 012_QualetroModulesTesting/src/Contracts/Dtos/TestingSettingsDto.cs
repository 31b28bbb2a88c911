/*
 * Carries the testing settings, with the schema null mode as a plain string.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record TestingSettingsDto(
    string SchemaNullMode);
