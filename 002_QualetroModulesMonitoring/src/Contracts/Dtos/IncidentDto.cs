/*
 * Immutable records describe an incident and the events recorded against it: each IncidentDto
 * carries its IncidentEventDto entries in Events. The trailing environment, API spec and policy
 * fields default to null, so callers may omit them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record IncidentDto(
    Guid Id,
    Guid MonitorId,
    string MonitorName,
    string Status,
    DateTime StartedAt,
    DateTime? AcknowledgedAt,
    DateTime? ResolvedAt,
    string Cause,
    int ChecksAffected,
    IReadOnlyList<IncidentEventDto> Events,
    DateTime CreatedAt,
    Guid? EnvironmentId = null,
    string? EnvironmentName = null,
    Guid? ApiSpecId = null,
    string? ApiSpecName = null,
    string? EffectivePolicyName = null
);

/// <summary>
/// EventType is a plain string, like Status on IncidentDto, so these records enforce no set of
/// allowed values.
/// </summary>
public record IncidentEventDto(
    Guid Id,
    string EventType,
    DateTime Timestamp,
    string Message
);
