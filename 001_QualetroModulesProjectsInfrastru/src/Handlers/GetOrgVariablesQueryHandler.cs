/*
 * Returns every variable of an organization, sorted by key, and masks the value of each secret one
 * before building the result.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Queries.GetOrgVariables;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class GetOrgVariablesQueryHandler : IQueryHandler<GetOrgVariablesQuery, IReadOnlyList<OrgVariableDto>>
{
    private readonly ProjectsDbContext _dbContext;

    public GetOrgVariablesQueryHandler(ProjectsDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<OrgVariableDto>> Handle(GetOrgVariablesQuery request, CancellationToken cancellationToken)
    {
        var variables = await _dbContext.OrgVariables
            .AsNoTracking()
            .Where(v => v.OrganizationId == request.OrganizationId)
            .OrderBy(v => v.Key)
            .ToListAsync(cancellationToken);

        // Masking happens in memory after the load, so secret values are read from the database
        // but replaced in the DTO by a fixed mask. Non-secret values and all keys and descriptions
        // pass through unchanged.
        return variables.Select(v => new OrgVariableDto(
            v.PublicId,
            v.Key,
            v.IsSecret ? "********" : v.Value,
            v.IsSecret,
            v.Description)).ToList();
    }
}
