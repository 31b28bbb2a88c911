using System.Collections.Generic;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.BulkToggleOrgBuiltInRules;

/// <summary>
/// Flips the enabled state of several org-catalog rules at once.
/// </summary>
[RequirePermission("org:manage-governance")]
public record BulkToggleOrgBuiltInRulesCommand(
    long OrganizationId,
    IReadOnlyList<BulkToggleItem> Rules,
    long ModifierUserId) : ICommand;
