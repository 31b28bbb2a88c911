/*
 * Holds one revision's id, creation time, and nullable creator name and avatar URL.
 */
using System;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocPageRevisions;

public record DocPageRevisionDto(Guid Id, DateTime CreatedAt, string? CreatedByName, string? CreatedByAvatarUrl);
