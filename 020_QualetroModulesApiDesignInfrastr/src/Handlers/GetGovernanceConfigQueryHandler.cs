/*
 * Returns an organization's governance settings as a DTO, falling back to fixed defaults when the
 * organization has no stored configuration row. The row is read without change tracking, and each
 * stored field is copied through unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetGovernanceConfig;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetGovernanceConfigQueryHandler : IQueryHandler<GetGovernanceConfigQuery, GovernanceConfigDto>
{
    private readonly ApiDesignDbContext _dbContext;

    public GetGovernanceConfigQueryHandler(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<GovernanceConfigDto> Handle(
        GetGovernanceConfigQuery request, CancellationToken cancellationToken)
    {
        // The lookup is by organization id alone, so a null result means no configuration has been
        // saved for that organization yet.
        var config = await _dbContext.OrgGovernanceConfigs
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.OrganizationId == request.OrganizationId, cancellationToken);

        // The four default weights, 35, 30, 20 and 15, add up to 100, and publishing needs no
        // impact acknowledgement until a configuration is saved.
        if (config == null)
        {
            // Return defaults if no config exists yet
            return new GovernanceConfigDto(
                MinQualityScore: 70,
                AlertOnBreakingChanges: true,
                StaleDraftDays: 30,
                MinDocCoverage: 80,
                StyleGuideWeight: 35,
                DocumentationWeight: 30,
                SecurityWeight: 20,
                ConsistencyWeight: 15,
                PublishRequiresImpactAcknowledgement: false);
        }

        // Stored values are passed as they are, in the same positional order as the default record
        // above.
        return new GovernanceConfigDto(
            config.MinQualityScore,
            config.AlertOnBreakingChanges,
            config.StaleDraftDays,
            config.MinDocCoverage,
            config.StyleGuideWeight,
            config.DocumentationWeight,
            config.SecurityWeight,
            config.ConsistencyWeight,
            config.PublishRequiresImpactAcknowledgement);
    }
}
