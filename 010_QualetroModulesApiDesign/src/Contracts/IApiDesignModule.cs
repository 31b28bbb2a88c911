namespace Qualetro.Modules.ApiDesign.Contracts;

/// <summary>
/// The API design module's facade for other modules: every piece (lookup, spec metadata,
/// contracts, governance, AI context, authoring) under one service. Modules that need only one
/// piece depend on that piece instead.
/// </summary>
public interface IApiDesignModule :
    IApiDesignLookup,
    IApiDesignSpecMetadata,
    IApiDesignContracts,
    IApiDesignGovernance,
    IApiDesignAiContext,
    IApiDesignAuthoring
{
}
