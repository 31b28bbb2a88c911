/*
 * Returns the monitoring settings of a project within one organization, reading the project from
 * the projects database and its settings from the monitoring database. When the project has no
 * settings row yet, defaults are created and saved first, so this query can write. The entity is
 * then mapped to a DTO, with the schema validation mode sent as a camel-case string.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Queries.GetMonitoringSettings;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text.Json;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class GetMonitoringSettingsQueryHandler : IQueryHandler<GetMonitoringSettingsQuery, MonitoringSettingsDto>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetMonitoringSettingsQueryHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext
        )
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<MonitoringSettingsDto> Handle(GetMonitoringSettingsQuery request, CancellationToken cancellationToken)
    {
        // Matching both the public id and the organization id means a project from another
        // organization is reported as not found.
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(
                p => p.PublicId == request.ProjectPublicId && p.OrganizationId == request.OrganizationId,
                cancellationToken);

        if (project == null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        var settings = await _dbContext.MonitoringSettings
            .FirstOrDefaultAsync(
                s => s.ProjectId == project.Id,
                cancellationToken);

        // The first read for a project persists defaults, so later reads return the same stored
        // row.
        if (settings == null)
        {
            settings = MonitoringSettings.CreateDefault(project.Id);
            _dbContext.MonitoringSettings.Add(settings);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        // ConvertName lowercases the leading part of the PascalCase enum member name, so the DTO
        // carries a camelCase string instead of the enum value.
        return new MonitoringSettingsDto(
            settings.RetentionDays,
            settings.DefaultCheckIntervalSeconds,
            settings.DefaultTimeoutSeconds,
            settings.DefaultIncidentThreshold,
            JsonNamingPolicy.CamelCase.ConvertName(settings.DefaultSchemaValidationMode.ToString()),
            settings.AutoCreateMonitorsOnSpecPublish);
    }
}
