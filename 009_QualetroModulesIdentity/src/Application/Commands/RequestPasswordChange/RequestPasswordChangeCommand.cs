using Qualetro.Shared.CQRS;
using RequireAuthenticatedUser = Qualetro.Shared.Authorization.RequireAuthenticatedUserAttribute;

namespace Qualetro.Modules.Identity.Application.Commands.RequestPasswordChange;

/// <summary>
/// Triggers a change-password email to the signed-in account's email address.
/// The user must already be authenticated — this endpoint takes no email or
/// password input.
/// </summary>
[RequireAuthenticatedUser]
public record RequestPasswordChangeCommand(long UserId) : ICommand;
