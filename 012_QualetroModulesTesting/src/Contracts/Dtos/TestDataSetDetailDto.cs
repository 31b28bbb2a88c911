/*
 * Carries one data set in full: column names, rows as jagged string arrays, and creation and
 * optional modification times.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record TestDataSetDetailDto(
    Guid Id,
    string Name,
    string? Description,
    string[] Columns,
    string[][] Rows,
    DateTime CreatedAt,
    DateTime? ModifiedAt);
