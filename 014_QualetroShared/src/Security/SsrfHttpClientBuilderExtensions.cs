using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Qualetro.Shared.Security;

/// <summary>
/// Wires the SSRF-hardened <see cref="SocketsHttpHandler"/> into an
/// Microsoft.Extensions.Http typed client, replacing the default primary handler so the
/// connect-time guard covers clients constructed with IHttpClientFactory / AddHttpClient.
/// </summary>
public static class SsrfHttpClientBuilderExtensions
{
    /// <summary>
    /// Replaces the builder's primary HTTP message handler with
    /// <see cref="SsrfGuard.CreateProtectedHandler"/>, so every request from the client is
    /// screened by the connect callback. A fresh handler is built per
    /// client, matching <c>ConfigurePrimaryHttpMessageHandler</c>'s factory contract.
    /// </summary>
    /// <param name="builder">
    /// The typed-client builder, e.g. the result of <c>services.AddHttpClient{TClient, …}</c>.
    /// </param>
    /// <param name="allowAutoRedirect">
    /// Forwarded to <see cref="SsrfGuard.CreateProtectedHandler"/>. Redirect targets are not
    /// re-checked by the gate, so most callers keep the default <see langword="false"/>.
    /// </param>
    /// <param name="configure">
    /// Optional per-handler tuning.
    /// </param>
    public static IHttpClientBuilder AddSsrfProtection(
        this IHttpClientBuilder builder,
        bool allowAutoRedirect = false,
        Action<SocketsHttpHandler>? configure = null) =>
        builder.ConfigurePrimaryHttpMessageHandler(
            () => SsrfGuard.CreateProtectedHandler(allowAutoRedirect, configure));
}
