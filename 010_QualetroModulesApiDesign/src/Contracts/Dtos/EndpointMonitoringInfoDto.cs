/*
 * Record giving one endpoint's ids, route, operation id and summary, path parameters and whether a
 * response schema exists.
 */
using System;
using System.Collections.Generic;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// HasPathParameters is passed in separately from PathParameters, and nothing here keeps the two
/// consistent.
/// </summary>
public record EndpointMonitoringInfoDto(
    long Id,
    Guid PublicId,
    string Path,
    string Method,
    string OperationId,
    string Summary,
    bool HasPathParameters,
    IReadOnlyList<string> PathParameters,
    bool HasResponseSchema);
