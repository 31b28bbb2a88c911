using System;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.VerifyEmail;

/// <summary>
/// Completes email verification for a user using a signed verification token.
/// </summary>
[AllowAnonymousRequest("Email verification: access gated by signed verification token.")]
public record VerifyEmailCommand(string Token) : ICommand<VerifyEmailResponse>;

/// <summary>
/// AlreadyVerified lets a repeated link succeed rather than fail; the organisation fields are
/// nullable, so a user need not belong to an organisation.
/// </summary>
public record VerifyEmailResponse(bool AlreadyVerified, string UserEmail, Guid? OrganizationPublicId, string? OrganizationSlug);
