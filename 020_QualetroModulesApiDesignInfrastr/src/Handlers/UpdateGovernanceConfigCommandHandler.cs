/*
 * Saves an organization's governance settings from a command, creating a default configuration
 * record first when the organization has none, then writing both cases in one save.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateGovernanceConfig;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateGovernanceConfigCommandHandler : ICommandHandler<UpdateGovernanceConfigCommand>
{
    private readonly ApiDesignDbContext _dbContext;

    public UpdateGovernanceConfigCommandHandler(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(UpdateGovernanceConfigCommand request, CancellationToken cancellationToken)
    {
        // Looks up the configuration by organization only, so each organization is treated as
        // having at most one record.
        var config = await _dbContext.OrgGovernanceConfigs
            .FirstOrDefaultAsync(c => c.OrganizationId == request.OrganizationId, cancellationToken);

        if (config is null)
        {
            config = OrgGovernanceConfig.CreateDefault(request.OrganizationId);
            // Registering the new entity makes the later save insert it; without this it would not
            // be written.
            _dbContext.OrgGovernanceConfigs.Add(config);
        }

        // Runs for both new and existing records.
        config.Update(
            request.MinQualityScore,
            request.AlertOnBreakingChanges,
            request.StaleDraftDays,
            request.MinDocCoverage,
            request.StyleGuideWeight,
            request.DocumentationWeight,
            request.SecurityWeight,
            request.ConsistencyWeight,
            request.PublishRequiresImpactAcknowledgement,
            request.ArchitectureHealthWeight);

        // Only this call writes to the database.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
