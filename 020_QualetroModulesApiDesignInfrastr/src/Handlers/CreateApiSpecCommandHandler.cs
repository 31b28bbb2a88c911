/*
 * Creates an API specification for a project, records its first version, and returns the stored
 * spec as a detail DTO. The handler first resolves the project's internal id from the public id
 * and organization, then asks billing about the project's spec count. A duplicate name and version
 * is rejected with a conflict before anything is written. The spec and its initial SpecVersion are
 * then saved inside one transaction, run through EF Core's execution strategy, so both rows commit
 * together or neither does.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateApiSpec;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateApiSpecCommandHandler : ICommandHandler<CreateApiSpecCommand, ApiSpecDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IBillingModule _billing;

    public CreateApiSpecCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IBillingModule billing)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _billing = billing;
    }

    public async Task<ApiSpecDetailDto> Handle(CreateApiSpecCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Check org-level spec limit
        var currentSpecCount = await _dbContext.ApiSpecifications.CountAsync(s => s.ProjectId == projectId, cancellationToken);
        // The count is taken before the new spec is added, so a project holding 3 specs is checked
        // with 3, not 4.
        await _billing.CheckLimitAsync(request.OrganizationId, "specs_per_project", currentSpecCount, cancellationToken);

        // Uniqueness is per project on the pair of name and version, so the same name with a
        // different version passes this check.
        var exists = await _dbContext.ApiSpecifications.AnyAsync(
            s => s.ProjectId == projectId && s.Name == request.Name && s.Version == request.Version,
            cancellationToken);

        if (exists)
        {
            throw new ConflictException($"Specification '{request.Name}' version '{request.Version}' already exists.", "SPEC_VERSION_EXISTS");
        }

        var spec = ApiSpecification.Create(projectId, request.Name, request.Version,
            request.OpenApiVersion, request.Description, request.BasePath);
        spec.SetCreated(request.CreatorUserId);

        // Atomic create: spec + initial version in a single transaction
        await _dbContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var tx = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

            _dbContext.ApiSpecifications.Add(spec);
            // The spec is saved before the version is built so that spec.Id holds its stored key,
            // when the database generates it, by the time SpecVersion.Create uses it.
            await _dbContext.SaveChangesAsync(cancellationToken);

            var version = SpecVersion.Create(spec.Id, request.Version);
            version.SetCreated(request.CreatorUserId);
            _dbContext.SpecVersions.Add(version);
            await _dbContext.SaveChangesAsync(cancellationToken);

            await tx.CommitAsync(cancellationToken);
        });

        // RowVersion, filled in by the save, goes into the DTO as a Base64 string.
        return new ApiSpecDetailDto(
            spec.PublicId, spec.Name, spec.Version, spec.OpenApiVersion, spec.Description,
            spec.BasePath, spec.ServerUrl, spec.ContactEmail, spec.LicenseIdentifier,
            spec.Format, spec.CreatedAt, spec.ModifiedAt, Convert.ToBase64String(spec.RowVersion));
    }
}
