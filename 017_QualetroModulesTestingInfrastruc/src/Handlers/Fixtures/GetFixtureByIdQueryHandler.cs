/*
 * Loads a single project-owned fixture as a detail DTO. The project public id is first resolved to
 * an internal id, and the fixture is looked up only within that project. If a schema is linked,
 * the handler loads it again and re-runs validation on every read, so the returned warnings
 * reflect the schema's current state.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetFixtureById;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

public class GetFixtureByIdQueryHandler : IQueryHandler<GetFixtureByIdQuery, FixtureDetailDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;
    private readonly IFixtureContentService _contentService;
    private readonly IFixtureSchemaValidator _schemaValidator;
    private readonly IApiDesignModule _apiDesign;

    public GetFixtureByIdQueryHandler(
        TestingDbContext dbContext, ProjectsDbContext projectsDb, IFixtureContentService contentService,
        IFixtureSchemaValidator schemaValidator, IApiDesignModule apiDesign)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
        _contentService = contentService;
        _schemaValidator = schemaValidator;
        _apiDesign = apiDesign;
    }

    public async Task<FixtureDetailDto> Handle(GetFixtureByIdQuery request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        // Matching on owner type and owner id keeps a fixture public id from another project, or a
        // soft-deleted fixture, from being returned.
        var fixture = await _dbContext.Fixtures.AsNoTracking()
            .FirstOrDefaultAsync(f => f.PublicId == request.FixturePublicId && f.OwnerType == FixtureOwnerType.Project
                                      && f.OwnerId == projectId && !f.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Fixture not found.", "FIXTURE_NOT_FOUND");

        Guid? linkedSchemaPublicId = null;
        string? linkedSchemaName = null;
        IReadOnlyList<FixtureValidationError> warnings = [];

        if (fixture.LinkedSchemaId is not null)
        {
            // The snapshot is fetched by internal schema id, not scoped to the project as in
            // PrepareContentAsync.
            var schema = await _apiDesign.GetSchemaSnapshotAsync(fixture.LinkedSchemaId.Value, cancellationToken);
            // If the schema no longer resolves, the fixture is still returned, without schema
            // name, id or warnings, rather than failing.
            if (schema is not null)
            {
                linkedSchemaPublicId = schema.PublicId;
                linkedSchemaName = schema.Name;
                warnings = await _schemaValidator.ValidateAsync(fixture.ContentJson, schema.JsonSchema, cancellationToken);
            }
        }

        return FixtureHandlerHelpers.ToDetailDto(fixture, _contentService, linkedSchemaPublicId, linkedSchemaName, warnings);
    }
}
