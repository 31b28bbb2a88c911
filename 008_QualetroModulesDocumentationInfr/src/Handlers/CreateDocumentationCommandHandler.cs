/*
 * Creates the single documentation a project may have, together with its first version. It first
 * checks that the project has no non-deleted documentation. It then saves the documentation and
 * version 1 in one transaction run by the context's execution strategy, so both rows commit
 * together or neither does. The version is built inside the retried block because it needs the
 * documentation's database Id, which exists only after the first save.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.CreateDocumentation;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class CreateDocumentationCommandHandler : ICommandHandler<CreateDocumentationCommand,CreateDocumentationResult>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public CreateDocumentationCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<CreateDocumentationResult> Handle(
        CreateDocumentationCommand request,
        CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, cancellationToken);

        // Check doesn't already exist
        var exists = await _dbContext.Documentations
            .AnyAsync(d => d.ProjectId == projectId && !d.IsDeleted, cancellationToken);

        if (exists)
            throw new ConflictException(
                "A documentation already exists for this project.",
                "DOCUMENTATION_ALREADY_EXISTS");

        var documentation = Qualetro.Modules.Documentation.Domain.Entities.Documentation
            .Create(projectId, request.OrganizationId);
        documentation.SetCreated(request.CreatedByUserId);

        DocVersion? version = null;

        // A user-opened transaction must run through the execution strategy as one unit, so that a
        // retrying strategy can replay the whole block.
        var strategy = _dbContext.Database.CreateExecutionStrategy();

        await strategy.ExecuteAsync(async () =>
        {
            // Each retry attempt opens a fresh transaction.
            await using var tx =
                await _dbContext.Database.BeginTransactionAsync(cancellationToken);

            // Populates documentation.Id via IDENTITY before the version is constructed.
            _dbContext.Documentations.Add(documentation);
            await _dbContext.SaveChangesAsync(cancellationToken);

            // version is assigned inside the delegate and captured from outside. After
            // ExecuteAsync returns, it holds the version from the attempt that committed.
            version = DocVersion.Create(documentation.Id, versionNumber: 1);
            version.SetCreated(request.CreatedByUserId);

            _dbContext.DocVersions.Add(version);
            await _dbContext.SaveChangesAsync(cancellationToken);

            await tx.CommitAsync(cancellationToken);
        });

        return new CreateDocumentationResult(
            documentation.PublicId,
            version!.VersionNumber,
            version.PublicId);
    }
}
