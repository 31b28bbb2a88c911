using Qualetro.Modules.Monitoring.Domain.Enums;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// Provisioning operasyonu için paylaşılan context — bir Project'e ait
/// verilienin ortak alanları. <see cref="MonitorProvisionItem"/>'ler
/// endpoint başına ek parametreleri taşır.
/// </summary>
public sealed record MonitorProvisionContext(
    long ProjectId,
    long OrganizationId,
    long EnvironmentId,
    string BaseUrl,
    string SpecBasePath,
    long? SpecVersionId,
    int DefaultIntervalSeconds,
    int DefaultTimeoutSeconds,
    SchemaValidationMode? SchemaMode,
    long ActorUserId,
    bool UpdateExistingSchemaMode = false);
