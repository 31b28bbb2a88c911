using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.UpdateMonitoringSettings;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Replaces all six monitoring defaults of a project, creating the settings row first when the
/// project has none yet.
/// </summary>
public class UpdateMonitoringSettingsCommandHandler : ICommandHandler<UpdateMonitoringSettingsCommand, MonitoringSettingsDto>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public UpdateMonitoringSettingsCommandHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<MonitoringSettingsDto> Handle(UpdateMonitoringSettingsCommand request, CancellationToken cancellationToken)
    {
        // A project from another organization is reported as not found.
        var project = await _projectsDbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(
                p => p.PublicId == request.ProjectPublicId && p.OrganizationId == request.OrganizationId,
                cancellationToken);

        if (project == null)
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // The mode is matched case-insensitively after trimming; any other value is refused
        // before anything is written.
        var schemaMode = (request.DefaultSchemaValidationMode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "off" => SchemaValidationMode.Off,
            "warn" => SchemaValidationMode.Warn,
            "strict" => SchemaValidationMode.Strict,
            _ => throw new ValidationException(
                $"Invalid schema validation mode '{request.DefaultSchemaValidationMode}'. Use 'off', 'warn' or 'strict'.",
                "INVALID_SCHEMA_VALIDATION_MODE")
        };

        var settings = await _dbContext.MonitoringSettings
            .FirstOrDefaultAsync(s => s.ProjectId == project.Id, cancellationToken);

        if (settings == null)
        {
            settings = MonitoringSettings.CreateDefault(project.Id);
            _dbContext.MonitoringSettings.Add(settings);
        }

        // Update checks every range before assigning, so a bad value leaves the settings as they
        // were and nothing is saved.
        settings.Update(
            request.RetentionDays,
            request.DefaultCheckIntervalSeconds,
            request.DefaultTimeoutSeconds,
            request.DefaultIncidentThreshold,
            schemaMode,
            request.AutoCreateMonitorsOnSpecPublish);
        settings.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        return new MonitoringSettingsDto(
            settings.RetentionDays,
            settings.DefaultCheckIntervalSeconds,
            settings.DefaultTimeoutSeconds,
            settings.DefaultIncidentThreshold,
            JsonNamingPolicy.CamelCase.ConvertName(settings.DefaultSchemaValidationMode.ToString()),
            settings.AutoCreateMonitorsOnSpecPublish);
    }
}
