/*
 * Sources a version pin can come from: Manual, Cli or GatewayDeployment.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum PinSource
{
    Manual,
    Cli,
    GatewayDeployment,
}
