using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.CompleteOnboarding;

/// <summary>
/// Marks onboarding as completed on the given user's row.
/// </summary>
// Carries `[RequireAuthenticatedUser]` so the authorization pipeline does not
// reject it as un-gated.
[RequireAuthenticatedUser]
public record CompleteOnboardingCommand(long UserId) : ICommand;
