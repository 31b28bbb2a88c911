/*
 * Declares immutable positional records for request performance statistics, overall and per test
 * case, plus a request to send through a proxy and a phase-by-phase timing split.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// The average and both rates are doubles, the other timings are whole milliseconds, and
/// PerTestCase nests per-case figures.
/// </summary>
public record PerformanceMetricsDto(
    double AverageResponseTimeMs,
    long MinResponseTimeMs,
    long MaxResponseTimeMs,
    long MedianResponseTimeMs,
    long P95ResponseTimeMs,
    long P99ResponseTimeMs,
    double ThroughputPerSecond,
    double ErrorRatePercent,
    int TotalRequests,
    int SuccessfulRequests,
    int FailedRequests,
    IReadOnlyList<TestCasePerformanceDto> PerTestCase
);

public record TestCasePerformanceDto(
    Guid TestCaseId,
    string TestCaseName,
    double AverageResponseTimeMs,
    long MinResponseTimeMs,
    long MaxResponseTimeMs,
    long P95ResponseTimeMs,
    double ErrorRatePercent,
    int RequestCount
);

/// <summary>
/// When the last two arguments are omitted, the timeout falls back to 30 seconds and the
/// environment to null.
/// </summary>
public record ProxyRequestDto(
    string Url,
    string Method,
    Dictionary<string, string>? Headers,
    string? Body,
    int TimeoutSeconds = 30,
    Guid? EnvironmentId = null
);

// Timing DTO
public record TimingBreakdownDto(
    long DnsMs,
    long ConnectMs,
    long TlsMs,
    long FirstByteMs,
    long DownloadMs,
    long TotalMs
);
