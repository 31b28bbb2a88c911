/*
 * Returns the organization's style-guide config, creating and saving a default row the first time
 * one is asked for. If that insert fails with DbUpdateException, the unsaved default is detached
 * and the row is read again. In that case the caller gets the stored row rather than the default
 * it tried to add.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgStyleGuideConfig;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetOrgStyleGuideConfigQueryHandler : IQueryHandler<GetOrgStyleGuideConfigQuery, OrgStyleGuideConfigDto>
{
    private readonly ApiDesignDbContext _dbContext;

    public GetOrgStyleGuideConfigQueryHandler(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<Contracts.Dtos.OrgStyleGuideConfigDto> Handle(GetOrgStyleGuideConfigQuery request, CancellationToken cancellationToken)
    {
        var config = await _dbContext.OrgStyleGuideConfigs
            .FirstOrDefaultAsync(c => c.OrganizationId == request.OrganizationId, cancellationToken);

        if (config is null)
        {
            config = OrgStyleGuideConfig.CreateDefault(request.OrganizationId);
            _dbContext.OrgStyleGuideConfigs.Add(config);
            try
            {
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateException)
            {
                // Detaching keeps the failed entity from being inserted again by a later
                // SaveChangesAsync on this same context. The re-read uses FirstAsync, so it throws
                // if there is still no row for the organization.
                _dbContext.Entry(config).State = EntityState.Detached;
                config = await _dbContext.OrgStyleGuideConfigs
                    .FirstAsync(c => c.OrganizationId == request.OrganizationId, cancellationToken);
            }
        }

        // Only the public id, the two flags and the timestamps go into the DTO.
        return new Contracts.Dtos.OrgStyleGuideConfigDto(
            config.PublicId,
            config.IsEnabled,
            config.EnforceOnPublish,
            config.CreatedAt,
            config.ModifiedAt);
    }
}
