using Qualetro.Shared.CQRS;
using RequireAuthenticatedUser = Qualetro.Shared.Authorization.RequireAuthenticatedUserAttribute;

namespace Qualetro.Modules.Identity.Application.Commands.RequestEmailVerification;

/// <summary>
/// Triggers a verification email to the signed-in account's address. The user
/// must already be authenticated — this endpoint takes no email input.
/// </summary>
[RequireAuthenticatedUser]
public record RequestEmailVerificationCommand(long UserId) : ICommand;
