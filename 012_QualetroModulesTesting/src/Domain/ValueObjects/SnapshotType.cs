/*
 * Two snapshot kinds without explicit values: Logical is 0, DbAgent is 1.
 */
namespace Qualetro.Modules.Testing.Domain.ValueObjects;

public enum SnapshotType
{
    Logical,
    DbAgent
}
