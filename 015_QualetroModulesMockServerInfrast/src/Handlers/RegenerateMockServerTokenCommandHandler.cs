/*
 * Replaces a mock server's access token and returns the refreshed detail DTO. It returns null,
 * rather than throwing, when either the project or the server cannot be found. The token change
 * and modifier stamp are saved first. The rule count and organisation defaults are read
 * afterwards, so the returned DTO carries the new token and the saved RowVersion.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.MockServer.Application.Commands.RegenerateMockServerToken;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

public class RegenerateMockServerTokenCommandHandler : ICommandHandler<RegenerateMockServerTokenCommand, Contracts.Dtos.MockServerDetailDto?>
{
    private readonly MockServerDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public RegenerateMockServerTokenCommandHandler(MockServerDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<Contracts.Dtos.MockServerDetailDto?> Handle(RegenerateMockServerTokenCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.TryResolveProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        if (projectId is null)
        {
            return null;
        }

        // This query is tracked, unlike the preview lookups, so RegenerateToken's change is picked
        // up by SaveChangesAsync.
        var mockServer = await _dbContext.MockServers
            .FirstOrDefaultAsync(m => m.ProjectId == projectId.Value && m.OrganizationId == request.OrganizationId, cancellationToken);

        if (mockServer == null)
        {
            return null;
        }

        mockServer.RegenerateToken();
        mockServer.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        var ruleCount = await _dbContext.MockRules
            .CountAsync(r => r.MockServerId == mockServer.Id, cancellationToken);

        // A missing defaults row falls back to in-memory defaults, so effective values in the DTO
        // are still filled.
        var orgDefaults = await _dbContext.OrgMockServerDefaults
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.OrganizationId == request.OrganizationId, cancellationToken)
            ?? OrgMockServerDefaults.CreateDefault(request.OrganizationId);

        return MockServerDtoMapper.ToDetailDto(mockServer, orgDefaults, request.BaseUrl, ruleCount);
    }
}
