/*
 * Input for changing the testing settings, with the same single string field as
 * TestingSettingsDto.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record UpdateTestingSettingsRequest(
    string SchemaNullMode);
