/*
 * Simulated failure kinds, fixed integers; None is 0, so an unset field reads None.
 */
namespace Qualetro.Modules.MockServer.Domain.Enums;

public enum ErrorSimulationType
{
    None                 = 0,
    ServerError500       = 1,
    BadGateway502        = 2,
    ServiceUnavailable503 = 3,
    GatewayTimeout504    = 4,
    Timeout              = 5,
    ConnectionReset      = 6,
}
