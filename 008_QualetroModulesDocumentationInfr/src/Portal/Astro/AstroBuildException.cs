namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Astro;

/// <summary>
/// Thrown when the Astro build (node build.mjs) fails or produces no output.
/// </summary>
public class AstroBuildException : Exception
{
    /// <summary>
    /// Carries only a message, which names the missing output: the output directory, pages or SEO
    /// files.
    /// </summary>
    public AstroBuildException(string message) : base(message) { }
}
