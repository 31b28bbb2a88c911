/*
 * Minimal project identity of id, name and slug, compared by value as a record.
 */
namespace Qualetro.Modules.Projects.Contracts.Dtos;

public record ProjectSummaryDto(Guid Id, string Name, string Slug);
