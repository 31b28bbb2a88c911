using System.Collections.Generic;
using System;

namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// Represents the selection details for a single endpoint withing a monitor creation request.
/// </summary>
public record EndpointSelection(
    Guid EndpointPublicId,
    string? NameOverride = null,
    int? ExpectedStatusCodeOverride = null,
    int? IntervalSecondsOverride = null,
    Dictionary<string, string>? PathParameterValues = null
);
