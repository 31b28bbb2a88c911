/*
 * Holds one approver's user public id and name, with nullable email and avatar URL.
 */
using System;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocSettings;

public record DocSettingsApproverDto(Guid UserPublicId, string Name, string? Email, string? AvatarUrl);
