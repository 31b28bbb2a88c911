/*
 * HTTP methods with fixed integers; unset values read as Get.
 */
namespace Qualetro.Modules.MockServer.Domain.Enums;

public enum HttpMethodType
{
    Get     = 0,
    Post    = 1,
    Put     = 2,
    Patch   = 3,
    Delete  = 4,
    Head    = 5,
    Options = 6,
}
