/*
 * Returns a project's testing settings, creating and saving default settings the first time they
 * are read. The project is looked up in the separate projects context by both public id and
 * organization, so a project in another organization is reported as not found. The settings are
 * then fetched by the project's internal id.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetTestingSettings;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetTestingSettingsQueryHandler : IQueryHandler<GetTestingSettingsQuery, TestingSettingsDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetTestingSettingsQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<TestingSettingsDto> Handle(GetTestingSettingsQuery request, CancellationToken cancellationToken)
    {
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(
                p => p.PublicId == request.ProjectPublicId && p.OrganizationId == request.OrganizationId,
                cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var settings = await _dbContext.TestingSettings
            .FirstOrDefaultAsync(s => s.ProjectId == project.Id, cancellationToken);

        // With no stored row, default settings are added and saved at once, so this query writes
        // to the database on its first use for a project.
        if (settings is null)
        {
            settings = TestingSettings.CreateDefault(project.Id);
            _dbContext.TestingSettings.Add(settings);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        // The enum member's name is converted to camel case for the DTO, which lowers its first
        // letter.
        var schemaNullMode = JsonNamingPolicy.CamelCase.ConvertName(settings.SchemaNullMode.ToString());

        return new TestingSettingsDto(schemaNullMode);
    }
}
