/*
 * Summarizes a data set with column and row counts instead of cell contents.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record TestDataSetDto(
    Guid Id,
    string Name,
    string? Description,
    int ColumnCount,
    int RowCount,
    DateTime CreatedAt,
    DateTime? ModifiedAt);
