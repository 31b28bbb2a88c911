/*
 * Default-version behaviors Latest, Specific or RequireExplicit; Latest is zero.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum DefaultVersionBehavior
{
    Latest,
    Specific,
    RequireExplicit,
}
