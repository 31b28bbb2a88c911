using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Regions;
using Qualetro.Modules.Identity.Application.Commands.CreateOrganization;
using Qualetro.Modules.Identity.Application.Commands.CompleteSignup;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Modules.Notifications.Contracts;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Signup composite — provisions a local User (if the caller
/// has no local mirror yet) AND creates their first organization.
/// The order matters:
///
/// 1. Look up User by Auth0Id.
/// 2. If missing, reject an email that is already registered,
///    otherwise create one from the request's email + profile.
/// 3. Mark onboarding completed.
/// 4. Dispatch CreateOrganizationCommand via MediatR. We don't
///    duplicate the org-creation logic here so its invariants
///    remain in one place.
/// 5. For a newly-provisioned User, send the welcome mail.
///
/// Retry-safety: if step 4 throws, the User row from step 2
/// persists with onboarding completed and no org. A retry finds
/// the existing User in step 1 and continues with step 3.
/// </summary>
public class CompleteSignupCommandHandler : ICommandHandler<CompleteSignupCommand, OrganizationDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IMediator _mediator;
    private readonly IRegionContext _regionContext;
    private readonly INotificationsModule _notifications;
    private readonly ILogger<CompleteSignupCommandHandler> _logger;

    public CompleteSignupCommandHandler(
        IdentityDbContext dbContext,
        IMediator mediator,
        IRegionContext regionContext,
        INotificationsModule notifications,
        ILogger<CompleteSignupCommandHandler> logger)
    {
        _dbContext      = dbContext;
        _mediator       = mediator;
        _regionContext  = regionContext;
        _notifications  = notifications;
        _logger         = logger;
    }

    public async Task<OrganizationDto> Handle(CompleteSignupCommand request, CancellationToken cancellationToken)
    {
        var user = await _dbContext.Users.FirstOrDefaultAsync(u => u.Auth0Id == request.Auth0Id, cancellationToken);
        var newlyProvisioned = false;

        if (user is null)
        {
            // The lookup compares the lowercased email. It matches only if stored emails are
            // lowercase too.
            var normalizedEmail = request.Email.ToLowerInvariant();
            var emailExists = await _dbContext.Users.AnyAsync(u => u.Email == normalizedEmail, cancellationToken);
            if (emailExists)
                throw new ConflictException(
                    "An account with this email already exists. Please sign in with the method you used originally.",
                    "EMAIL_ALREADY_REGISTERED");

            // Only store a preferred time zone the host knows —
            // a tz unknown to the runtime would fail every later
            // localisation lookup.
            string? validatedTimeZone = null;
            // Null becomes an empty string, which is not a system zone id, so the user is stored
            // without a preferred zone.
            if (TimeZoneInfo.TryFindSystemTimeZoneById(request.PreferredTimeZone ?? string.Empty, out _))
            {
                validatedTimeZone = request.PreferredTimeZone;
            }
            user = User.Create(
                auth0Id:        request.Auth0Id,
                email:          request.Email,
                name:           request.Name,
                avatarUrl:      request.AvatarUrl,
                currentRegion:  _regionContext.CurrentRegion,
                isEmailVerified: request.EmailVerified,
                preferredTimeZone: validatedTimeZone);
            _dbContext.Users.Add(user);
            // Saved before onboarding and organization creation, so a later failure leaves the
            // user in place for the retry described above.
            await _dbContext.SaveChangesAsync(cancellationToken);
            newlyProvisioned = true;
        }

        user.CompleteOnboarding();
        // Committed before dispatching CreateOrganizationCommand, so onboarding stays completed
        // even if organization creation throws.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Any exception from organization creation propagates and skips the welcome mail, even for
        // a newly provisioned user.
        var organization = await _mediator.Send(new CreateOrganizationCommand(
            Name:         request.OrgName,
            Description:  request.OrgDescription,
            CreatorUserId: user.Id,
            UsageType:    request.UsageType,
            Slug:         request.OrgSlug,
            Utm:          request.Utm), cancellationToken);

        // Welcome mail dispatch — best-effort, runs after the
        // organization is created so a mail-service hiccup never
        // fails a successful signup. Only fires for the
        // newly-provisioned case; existing users completing
        // onboarding a second time don't need the welcome.
        if (newlyProvisioned)
        {
            try
            {
                // Mint a signup-time verification token so the
                // welcome mail carries a working "Verify Email"
                // button. Skipped when the address is already
                // verified.
                string? welcomeVerificationToken = null;
                // The token row is saved before sending. If sending fails, the row stays and the
                // failure is only logged.
                if (user.EmailVerifiedAt is null)
                {
                    var (verifyRow, plaintext) = EmailVerificationToken.Create(user.Id);
                    _dbContext.EmailVerificationTokens.Add(verifyRow);
                    await _dbContext.SaveChangesAsync(cancellationToken);
                    welcomeVerificationToken = plaintext;
                }

                await _notifications.SendWelcomeAsync(
                    recipientEmail:    user.Email,
                    recipientName:     user.Name,
                    verificationToken: welcomeVerificationToken,
                    cancellationToken: cancellationToken);
            }
            catch (Exception ex)
            {
                // Swallows every failure, including cancellation, so the already created
                // organization is always returned.
                _logger.LogWarning(
                    ex,
                    "Welcome mail dispatch failed for user {UserId} — onboarding completed regardless",
                    user.Id);
            }
        }

        return organization;
    }
}
