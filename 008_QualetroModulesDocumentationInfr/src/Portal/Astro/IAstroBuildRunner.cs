namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Astro;

/// <summary>
/// Runs an Astro build process against a staged Astro application directory.
/// </summary>
/// <remarks>
/// This abstraction is extracted purely for testability and DI swap-ability. Builds are genuinely
/// heavyweight external processes (on the order of <c>npm install</c> + <c>npm run build</c>), so the
/// orchestration logic in <see cref="CodeBlockPortalRenderer"/> must be exercisable without spawning a
/// real Node process. Register a different implementation of this interface (for example, one backed by
/// a remote build service) without changing the renderer.
///
/// Implementations should throw when the build fails rather than returning a failure status — the
/// renderer surfaces the exception through its normal error path.
/// </remarks>
public interface IAstroBuildRunner
{
    /// <summary>
    /// Executes the build for the Astro app located at <paramref name="appPath"/>.
    /// </summary>
    /// <remarks>
    /// The build output is expected under <c>&lt;appPath&gt;/dist</c> after this call returns. For
    /// realtime progress, forward each log line to
    /// <see cref="ProjectBuildLogService.AppendAsync(Domain.Entities.Project, Domain.Enums.ProjectBuildTargetKind, string, string?, int?, string, System.Threading.CancellationToken)"/>
    /// with the <c>DocumentationBuild</c> target kind.
    /// </remarks>
    /// <param name="appPath">Absolute path to the staged Astro application root.</param>
    /// <param name="environment">Extra environment variables the build needs (for example
    /// <c>QUALETRO_PORTAL_BASE</c> and any SEO flags). Merged on top of the inherited environment.</param>
    /// <param name="ct">Cancellation token.</param>
    Task RunBuildAsync(
        string appPath,
        IReadOnlyDictionary<string, string> environment,
        CancellationToken ct);
}
