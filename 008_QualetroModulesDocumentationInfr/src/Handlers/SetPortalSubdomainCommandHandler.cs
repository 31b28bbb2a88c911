/*
 * Assigns a subdomain to a documentation portal after validating it and checking its availability.
 * The subdomain service normalizes the input first, and the portal is loaded within its project.
 * Availability is then checked with the portal's own Id, and the entity is updated and saved.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.SetPortalSubdomain;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class SetPortalSubdomainCommandHandler : ICommandHandler<SetPortalSubdomainCommand, SetPortalSubdomainResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPortalSubdomainService _subdomainService;

    public SetPortalSubdomainCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPortalSubdomainService subdomainService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _subdomainService = subdomainService;
    }

    public async Task<SetPortalSubdomainResult> Handle(
        SetPortalSubdomainCommand request,
        CancellationToken cancellationToken)
    {
        // Validation runs before any database access, so malformed input fails without queries.
        // The normalized form is the value that is checked, stored and returned.
        var subdomain = _subdomainService.ValidateAndNormalize(request.Subdomain);

        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // A false result becomes a SUBDOMAIN_ALREADY_IN_USE conflict before anything on the entity
        // changes, so nothing is saved.
        if (!await _subdomainService.IsAvailableAsync(subdomain, documentation.Id, cancellationToken))
            throw new ConflictException(
                $"The subdomain '{subdomain}' is already in use by another portal.",
                "SUBDOMAIN_ALREADY_IN_USE");

        documentation.SetPortalSubdomain(subdomain);
        documentation.SetModified(request.ModifiedByUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The result carries the normalized subdomain rather than the raw request value.
        return new SetPortalSubdomainResult(subdomain);
    }
}
