namespace Qualetro.Shared.Abstractions;

/// <summary>
/// An entity guarded by an optimistic-concurrency row version.
/// </summary>
public interface IConcurrent
{
    byte[] RowVersion { get; }
}
