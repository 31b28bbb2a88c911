/*
 * Returns the details of one API key in an organization, with each scope's project given by its
 * public id. The organization is looked up by public id first, and the key is then searched only
 * within that organization's internal id. A missing or soft-deleted organization or key throws
 * NotFoundException with its own code. Project ids from all scopes are resolved in one batch
 * through IProjectIdResolver before the DTO is built.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetApiKeyDetail;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class GetApiKeyDetailQueryHandler
    : IQueryHandler<GetApiKeyDetailQuery, ApiKeyDetailDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IProjectIdResolver _projectIdResolver;

    public GetApiKeyDetailQueryHandler(
        IdentityDbContext dbContext,
        IProjectIdResolver projectIdResolver)
    {
        _dbContext = dbContext;
        _projectIdResolver = projectIdResolver;
    }

    public async Task<ApiKeyDetailDto> Handle(GetApiKeyDetailQuery request, CancellationToken cancellationToken)
    {
        // Soft-deleted organizations count as missing. AsNoTracking fits because nothing read here
        // is saved back.
        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId && !o.IsDeleted, cancellationToken);

        if (organization is null)
        {
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");
        }

        // Filtering on organization.Id as well as on the key's public id means a key from another
        // organization is reported as not found. Scopes and CreatedByUser are loaded here because
        // the scope loop and CreatedByName read them.
        var apiKey = await _dbContext.ApiKeys
            .AsNoTracking()
            .Include(k => k.Scopes)
            .Include(k => k.CreatedByUser)
            .FirstOrDefaultAsync(
                k => k.PublicId == request.ApiKeyPublicId
                    && k.OrganizationId == organization.Id
                    && !k.IsDeleted,
                cancellationToken);

        if (apiKey is null)
        {
            throw new NotFoundException("API key not found.", "API_KEY_NOT_FOUND");
        }

        // Resolve project PublicIds for scoped permissions
        var scopeResponses = new List<ApiKeyScopeResponseDto>();
        // Only scopes with a project are collected, and each project only once. For example,
        // scopes on projects 5, 5 and 9 plus one scope without a project give [5, 9].
        var projectIds = apiKey.Scopes
            .Where(s => s.ProjectId.HasValue)
            .Select(s => s.ProjectId!.Value)
            .Distinct()
            .ToList();

        // When no scope has a project, the resolver is not called, and the empty map lets the loop
        // below run unchanged.
        var projectInfoMap = projectIds.Count > 0
            ? await _projectIdResolver.GetProjectInfoByIdsAsync(projectIds, organization.Id, cancellationToken)
            : new Dictionary<long, (Guid PublicId, string Name)>();

        foreach (var scope in apiKey.Scopes)
        {
            Guid? projectPublicId = null;
            // A scope whose project id is not in the returned map gets a null project public id,
            // the same as a scope without a project.
            if (scope.ProjectId.HasValue && projectInfoMap.TryGetValue(scope.ProjectId.Value, out var projectInfo))
            {
                projectPublicId = projectInfo.PublicId;
            }

            scopeResponses.Add(new ApiKeyScopeResponseDto(scope.Permission, projectPublicId));
        }

        return new ApiKeyDetailDto(
            Id: apiKey.PublicId,
            Name: apiKey.Name,
            KeyPrefix: apiKey.KeyPrefix,
            CreatedAt: apiKey.CreatedAt,
            ExpiresAt: apiKey.ExpiresAt,
            LastUsedAt: apiKey.LastUsedAt,
            IsRevoked: apiKey.IsRevoked,
            CreatedByName: apiKey.CreatedByUser.Name ?? apiKey.CreatedByUser.Email,
            Scopes: scopeResponses);
    }
}
