/*
 * Immutable record pairing a path string with a warning message; record equality compares both
 * values.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record ValidationWarningDto(
    string Path,
    string Message);
