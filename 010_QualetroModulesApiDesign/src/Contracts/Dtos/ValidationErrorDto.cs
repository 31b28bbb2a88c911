namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Data transfer object for validation errors.
/// </summary>
/// <param name="Path">JSON path or location of the error.</param>
/// <param name="Message">Human-readable error message.</param>
public record ValidationErrorDto(string Path, string Message);
