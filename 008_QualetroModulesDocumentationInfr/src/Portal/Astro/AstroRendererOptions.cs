namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Astro;

/// <summary>
/// Configuration for the Astro portal renderer — the portal (bundle) build step invoked
/// inside the <c>portal-renderer</c> container.
/// </summary>
public class AstroRendererOptions
{
    /// <summary>
    /// Configuration section bound to these options. The same name appears in the error message
    /// when AppPath is empty.
    /// </summary>
    public const string SectionName = "Documentation:AstroRenderer";

    /// <summary>
    /// Root directory containing the portal (bundle) source (Astro project with package.json).
    /// </summary>
    public string AppPath { get; set; } = null!;

    /// <summary>
    /// Path of the Node executable. Defaults to resolving "node" on PATH.
    /// </summary>
    public string NodeExecutable { get; set; } = "node";

    /// <summary>
    /// Hard timeout (seconds) for the Astro build process.
    /// </summary>
    public int BuildTimeoutSeconds { get; set; } = 300;

    /// <summary>
    /// Portal bundle logic version. Bump this ONLY when the renderer's logic changes in a
    /// way that affects output for the same content (markdown plugins, DOM transforms,
    /// layout/typeset/spec-viewer behavior). It is part of every page's input world,
    /// forcing a full rebuild.
    /// </summary>
    public string RendererVersion { get; set; } = "19";

    /// <summary>
    /// Whether the renderer workspace is writable.
    /// </summary>
    public bool WritableWorkspace { get; set; }
}
