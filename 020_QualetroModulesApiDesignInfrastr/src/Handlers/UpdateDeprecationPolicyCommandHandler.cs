/*
 * Creates or updates an organization's deprecation policy. The existing policy is loaded by
 * organization id, or a default one is created and tracked. A named preset is applied if one is
 * given, then the explicit values from the command, and a single save persists either the insert
 * or the update.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateDeprecationPolicy;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateDeprecationPolicyCommandHandler
    : ICommandHandler<UpdateDeprecationPolicyCommand>
{
    private readonly ApiDesignDbContext _dbContext;

    public UpdateDeprecationPolicyCommandHandler(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(
        UpdateDeprecationPolicyCommand request,
        CancellationToken cancellationToken)
    {
        var policy = await _dbContext.OrgDeprecationPolicies
            .FirstOrDefaultAsync(p => p.OrganizationId == request.OrganizationId, cancellationToken);

        if (policy is null)
        {
            // Add marks the new default for insertion, so the single save below inserts it
            // together with the preset and override values.
            policy = OrgDeprecationPolicy.CreateDefault(request.OrganizationId);
            _dbContext.OrgDeprecationPolicies.Add(policy);
        }

        // Apply preset first (if specified)
        if (!string.IsNullOrWhiteSpace(request.ApplyPreset))
        {
            // The preset runs before Update, so any value the command sets explicitly replaces
            // what the preset wrote.
            policy.ApplyPreset(request.ApplyPreset);
        }

        // Then apply any explicit overrides
        policy.Update(
            request.MinGracePeriodDays,
            request.SunsetPhaseDays,
            request.RequireMigrationGuide,
            request.RequireSuccessorLink,
            request.RequireApproval,
            request.NotifyOnAnnouncement,
            request.SendSunsetReminders,
            request.ReminderDaysJson);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
