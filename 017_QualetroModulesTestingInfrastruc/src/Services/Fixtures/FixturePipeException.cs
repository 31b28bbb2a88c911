namespace Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

/// <summary>
/// Thrown when a notation pipe is malformed or unknown.
/// </summary>
public class FixturePipeException : Exception
{
    /// <summary>
    /// Used for unknown pipe names and for missing or malformed stage arguments.
    /// </summary>
    public FixturePipeException(string message) : base(message)
    {
    }

    public FixturePipeException(string message, Exception inner) : base(message, inner)
    {
    }
}
