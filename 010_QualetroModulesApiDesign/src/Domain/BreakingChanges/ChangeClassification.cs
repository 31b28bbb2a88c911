/*
 * Three classifications a change can carry: Breaking, NonBreaking or Deprecated.
 */
namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges;

public enum ChangeClassification
{
    Breaking,
    NonBreaking,
    Deprecated,
}
