/*
 * Reads the last stored custom-domain health check for one documentation and returns it as a
 * DomainHealthDto; it runs no new check. The project public id is resolved to an internal id
 * first. That id then scopes the documentation lookup, so a documentation belonging to another
 * project is not found.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Documentation.Application.Queries.GetDomainHealth;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>Returns the last recorded custom-domain health check result for a documentation.</summary>
public class GetDomainHealthQueryHandler : IQueryHandler<GetDomainHealthQuery, DomainHealthDto>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetDomainHealthQueryHandler(DocumentationDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<DomainHealthDto?> Handle(GetDomainHealthQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Projects only the domain and health-check columns. A missing row, a deleted one or one
        // from another project throws NotFoundException instead of returning null.
        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new
            {
                d.CustomDomain,
                d.LastHealthCheckAt,
                d.LastHealthCheckDnsValid,
                d.LastHealthCheckSslValid,
                d.LastHealthCheckError
            })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // A documentation with no custom domain, or whose domain was never checked, gets null
        // rather than a DTO with false flags.
        if (string.IsNullOrEmpty(documentation.CustomDomain) || documentation.LastHealthCheckAt == null)
        {
            return null;
        }

        // Unset flags count as invalid, e.g. a null LastHealthCheckDnsValid becomes DnsValid
        // false.
        return new DomainHealthDto(
            DnsValid: documentation.LastHealthCheckDnsValid ?? false,
            SslValid: documentation.LastHealthCheckSslValid ?? false,
            Error: documentation.LastHealthCheckError,
            LastCheckedAt: documentation.LastHealthCheckAt);
    }
}
