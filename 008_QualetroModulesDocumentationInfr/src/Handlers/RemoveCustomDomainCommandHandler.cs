/*
 * Detaches a custom domain from a documentation portal. After scoping the documentation to the
 * project, it rejects documentation that has no domain configured. It asks the provisioning
 * service to drop the domain only when the domain was verified and has a name. It then clears the
 * domain fields on the entity and saves.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.RemoveCustomDomain;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Handles <see cref="RemoveCustomDomainCommand"/> — removes the domain from the provisioning service
/// when it was verified, and clears all custom domain fields.
/// </summary>
public class RemoveCustomDomainCommandHandler : ICommandHandler<RemoveCustomDomainCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly Projects.Infrastructure.Data.ProjectsDbContext _projectsDbContext;
    private readonly IDomainProvisioningService _domainProvisioningService;

    public RemoveCustomDomainCommandHandler(
        DocumentationDbContext dbContext,
        Projects.Infrastructure.Data.ProjectsDbContext projectsDbContext,
        IDomainProvisioningService domainProvisioningService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _domainProvisioningService = domainProvisioningService;
    }

    public async Task Handle(RemoveCustomDomainCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .FirstOrDefaultAsync(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // None is the only status rejected here. Any other status goes ahead, including domains
        // that were never verified.
        if (documentation.CustomDomainStatus == Domain.Enums.CustomDomainStatus.None)
            throw new ValidationException("No custom domain is configured.", "NO_CUSTOM_DOMAIN");

        // Remove from the provisioning service only if verified
        if (documentation.CustomDomainVerified && !string.IsNullOrEmpty(documentation.CustomDomain))
        {
            // If this call throws, nothing below runs and nothing is saved, so the domain stays
            // configured on the documentation.
            await _domainProvisioningService.RemoveCustomDomainAsync(
                documentation.CustomDomain, documentation.PublicId, cancellationToken);
        }

        // Runs whether or not the provisioning service was called, and is saved together with the
        // modification stamp.
        documentation.RemoveCustomDomain();
        documentation.SetModified(request.ModifiedByUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
