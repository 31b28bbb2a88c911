using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.SetOrgDefaultVersioningStrategy;

/// <summary>
/// Replaces (or clears) the org-level default <c>VersioningStrategy</c>.
/// Pass <c>StrategyJson: null</c> to clear.
/// </summary>
[RequirePermission("org:manage-settings")]
public record SetOrgDefaultVersioningStrategyCommand(
    long OrganizationId,
    string? StrategyJson,
    long UserId) : ICommand;
