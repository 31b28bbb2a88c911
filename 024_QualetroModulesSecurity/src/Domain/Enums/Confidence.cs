/*
 * Three confidence levels, with numeric values rising from Low (0) to High (2).
 */
namespace Qualetro.Modules.Security.Domain.Enums;

public enum Confidence
{
    Low,
    Medium,
    High,
}
