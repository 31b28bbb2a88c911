using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Commands.CreateScanProfile;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Domain;
using Qualetro.Modules.Security.Domain.Entities;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>Creates a scan profile, at most <see cref="SecurityLimits.MaxProfilesPerProject"/> a project.</summary>
public sealed class CreateScanProfileCommandHandler(
    SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, ApiDesignDbContext apiDesignDbContext)
    : ICommandHandler<CreateScanProfileCommand, ScanProfileDto>
{
    public async Task<ScanProfileDto> Handle(CreateScanProfileCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // A project already at the limit refuses the new profile before any of its input is looked
        // at.
        if (await dbContext.ScanProfiles.CountAsync(p => p.ProjectId == projectId, cancellationToken) >= SecurityLimits.MaxProfilesPerProject)
            throw new ValidationException($"A project can have at most {SecurityLimits.MaxProfilesPerProject} scan profiles.");

        // This handler registers no recurring job for the new profile.
        var profile = ScanProfile.Create(request.OrganizationId, projectId, request.CreatorUserId);
        // Fills the profile before Add; if this throws, the profile is never tracked and nothing
        // is saved.
        await ScanProfileInput.ApplyAsync(profile, dbContext, projectsDbContext, apiDesignDbContext,
            request.Name, request.Description, request.EnvironmentPublicId, request.ApiSpecificationPublicId,
            request.ScannerSelection, request.PersonaAssignments, request.ExcludedEndpointPublicIds,
            request.MaxConcurrentRequests, request.RequestDelayMs, request.RequestTimeBudgetSeconds,
            request.EnableRateLimitProbe, request.MaxProbePayloadBytes, request.FuzzingIntensity, cancellationToken);
        dbContext.ScanProfiles.Add(profile);
        await dbContext.SaveChangesAsync(cancellationToken);
        return profile.ToDto();
    }
}
