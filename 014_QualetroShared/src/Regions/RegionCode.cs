namespace Qualetro.Shared.Regions;

/// <summary>
/// The regions the platform runs in; configured as <c>Qualetro__Region__Current={Us|Eu}</c>.
/// </summary>
public enum RegionCode
{
    Us = 0,
    Eu = 1,
}
