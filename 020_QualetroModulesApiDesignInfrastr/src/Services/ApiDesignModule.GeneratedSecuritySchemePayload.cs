/*
 * Adds to the partial module class a private, immutable record holding a generated security
 * scheme's values, and declares part of the response payload record.
 */
using Qualetro.Modules.ApiDesign.Contracts;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    private partial record GeneratedResponsePayload;

    /// <summary>
    /// Positional record, so equality compares all six values; only Scheme, BearerFormat and In are
    /// nullable.
    /// </summary>
    private record GeneratedSecuritySchemePayload(
        string Name,
        string Type,
        string? Scheme,
        string? BearerFormat,
        string? In,
        string ParameterName);
}
