/*
 * Creates a fixture either in a project or in the organization library and returns its detail DTO.
 * Both handlers follow the same order. They check the owner's count of live fixtures against the
 * limit for that owner type, and reject a name already used among the owner's live fixtures. They
 * then prepare the content through FixtureHandlerHelpers.PrepareContentAsync, build the entity
 * with its creator stamped, and insert it together with its version record in one transaction.
 * Only the project handler resolves a project, links a schema and returns content warnings; the
 * library handler passes null for both.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.CreateFixture;
using Qualetro.Modules.Testing.Application.Commands.CreateOrgFixture;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

// ── Project-scoped ────────────────────────────────────────────────────────────

public class CreateFixtureCommandHandler : ICommandHandler<CreateFixtureCommand, FixtureDetailDto>
{
    /// <summary>
    /// _projectsDb is read only to resolve a project id; fixtures and their versions are written
    /// through _dbContext.
    /// </summary>
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;
    private readonly IFixtureContentService _contentService;
    private readonly IFixtureSchemaValidator _schemaValidator;
    private readonly IApiDesignModule _apiDesign;
    private readonly IFixtureLimitService _limitService;

    public CreateFixtureCommandHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDb,
        IFixtureContentService contentService,
        IFixtureSchemaValidator schemaValidator,
        IApiDesignModule apiDesign,
        IFixtureLimitService limitService)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
        _contentService = contentService;
        _schemaValidator = schemaValidator;
        _apiDesign = apiDesign;
        _limitService = limitService;
    }

    public async Task<FixtureDetailDto> Handle(CreateFixtureCommand request, CancellationToken cancellationToken)
    {
        // The project public id is resolved to the internal project id within the requesting
        // organization; every later query scopes ownership by this id together with
        // FixtureOwnerType.Project.
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        // Soft-deleted fixtures are excluded here and in the name check below, so they neither
        // count toward the limit nor block reuse of their names.
        var fixtureCount = await _dbContext.Fixtures.CountAsync(
            f => f.OwnerType == FixtureOwnerType.Project && f.OwnerId == projectId && !f.IsDeleted,
            cancellationToken);
        var maxFixtures = await _limitService.GetMaxFixturesAsync(
            request.OrganizationId, FixtureOwnerType.Project, cancellationToken);
        // The check is at-or-above: with a limit of 50, a project holding 49 live fixtures may add
        // one and reach 50, while a project holding 50 is rejected.
        if (fixtureCount >= maxFixtures)
            throw new ConflictException(
                $"Project already has the maximum of {maxFixtures} fixtures.", "FIXTURE_LIMIT_EXCEEDED");

        // Names are unique only per owner, so the same name may exist in another project or in the
        // organization library.
        var exists = await _dbContext.Fixtures.AnyAsync(
            f => f.OwnerType == FixtureOwnerType.Project && f.OwnerId == projectId
                 && f.Name == request.Name && !f.IsDeleted,
            cancellationToken);
        if (exists)
            throw new ConflictException(
                "A fixture with this name already exists in the project.",
                "FIXTURE_NAME_DUPLICATE");

        // Parsing and schema linking run before any write, so a request that fails here stores
        // nothing. The schema id, its string form and its name feed the entity and the returned
        // DTO. Warnings are passed back to the caller and do not stop creation.
        var (content, warnings, schemaId, schemaIdString, schemaName) =
            await FixtureHandlerHelpers.PrepareContentAsync(
                _contentService, _schemaValidator, _apiDesign,
                request.ContentRaw, request.Format, request.LinkedSchemaPublicId, projectId, cancellationToken);

        var fixture = Fixture.Create(
            FixtureOwnerType.Project, projectId,
            request.Name, request.Format, request.ContentRaw, content,
            request.Description, request.Tags, schemaId, schemaIdString);
        fixture.SetCreated(request.CreatorUserId);

        // A retrying execution strategy allows a user-started transaction only inside
        // ExecuteAsync, which can replay the whole delegate as one unit.
        await _dbContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // If any step below throws before CommitAsync, disposing the transaction rolls it
            // back, so the fixture is never left stored without its version.
            await using var tx = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
            _dbContext.Fixtures.Add(fixture);
            // The first save persists the fixture before AddVersion reads it. The second save
            // writes the version inside the same transaction.
            await _dbContext.SaveChangesAsync(cancellationToken);
            FixtureHandlerHelpers.AddVersion(_dbContext, fixture, request.CreatorUserId);
            await _dbContext.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
        });

        // The DTO is built from the in-memory entity, and the linked schema public id is echoed
        // from the request rather than reread.
        return FixtureHandlerHelpers.ToDetailDto(fixture, _contentService, request.LinkedSchemaPublicId, schemaName, warnings);
    }
}

// ── Org library ───────────────────────────────────────────────────────────────

public class CreateOrgFixtureCommandHandler : ICommandHandler<CreateOrgFixtureCommand, FixtureDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly IFixtureContentService _contentService;
    private readonly IFixtureSchemaValidator _schemaValidator;
    private readonly IApiDesignModule _apiDesign;
    private readonly IFixtureLimitService _limitService;

    public CreateOrgFixtureCommandHandler(
        TestingDbContext dbContext,
        IFixtureContentService contentService,
        IFixtureSchemaValidator schemaValidator,
        IApiDesignModule apiDesign,
        IFixtureLimitService limitService)
    {
        _dbContext = dbContext;
        _contentService = contentService;
        _schemaValidator = schemaValidator;
        _apiDesign = apiDesign;
        _limitService = limitService;
    }

    public async Task<FixtureDetailDto> Handle(CreateOrgFixtureCommand request, CancellationToken cancellationToken)
    {
        // Library fixtures are owned directly by the organization id, so no project lookup is
        // needed, and the limit is read for FixtureOwnerType.Organization.
        var orgFixtureCount = await _dbContext.Fixtures.CountAsync(
            f => f.OwnerType == FixtureOwnerType.Organization && f.OwnerId == request.OrganizationId && !f.IsDeleted,
            cancellationToken);
        var maxFixtures = await _limitService.GetMaxFixturesAsync(
            request.OrganizationId, FixtureOwnerType.Organization, cancellationToken);
        if (orgFixtureCount >= maxFixtures)
            throw new ConflictException(
                $"Organization library already has the maximum of {maxFixtures} fixtures.",
                "FIXTURE_LIMIT_EXCEEDED");

        var exists = await _dbContext.Fixtures.AnyAsync(
            f => f.OwnerType == FixtureOwnerType.Organization && f.OwnerId == request.OrganizationId
                 && f.Name == request.Name && !f.IsDeleted,
            cancellationToken);
        if (exists)
            throw new ConflictException(
                "A fixture with this name already exists in the organization library.",
                "FIXTURE_NAME_DUPLICATE");

        // Passing null for both the schema and the project means no schema link is made. Only the
        // parsed content is kept; warnings and schema fields are discarded.
        var (content, _, _, _, _) =
            await FixtureHandlerHelpers.PrepareContentAsync(
                _contentService, _schemaValidator, _apiDesign,
                request.ContentRaw, request.Format, null, null, cancellationToken);

        var fixture = Fixture.Create(
            FixtureOwnerType.Organization, request.OrganizationId,
            request.Name, request.Format, request.ContentRaw, content,
            request.Description, request.Tags, null, null);
        fixture.SetCreated(request.CreatorUserId);

        await _dbContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var tx = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
            _dbContext.Fixtures.Add(fixture);
            await _dbContext.SaveChangesAsync(cancellationToken);
            FixtureHandlerHelpers.AddVersion(_dbContext, fixture, request.CreatorUserId);
            await _dbContext.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
        });

        // A library fixture result carries no schema and an empty warnings list.
        return FixtureHandlerHelpers.ToDetailDto(fixture, _contentService, null, null, []);
    }
}
