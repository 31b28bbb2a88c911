using System.IO.Pipelines;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text.Json;
using Hangfire;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Qualetro.Mcp.Cli.Commands;
using Qualetro.Mcp.Cli.Hosting;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Identity.Application.Commands.CompleteSignup;
using Qualetro.Modules.Identity.Application.Commands.CreateApiKey;
using Qualetro.Shared.Text;
using Qualetro.Stubs.Billing;
using Qualetro.Stubs.Dns;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The program hosted in the test process: <see cref="QualetroComposition"/> and the MCP server of
/// <see cref="ServerCommand"/> on a fresh SQLite stand-in database, the owner seeded by the same
/// commands as qualetro-seed, its API key validated as at start, an MCP client over an in-memory
/// transport (<see cref="Call"/>), and the program's mediator (<see cref="Send{T}"/>). The test's
/// own calls may put the organization on a paid plan (<see cref="PutOnPaidPlan"/>) and answer as the
/// target API (<see cref="Target"/>): the host's HttpClient handlers route the host
/// <c>target.test</c> to the test's loopback listener; every other host keeps SsrfGuard's checks.
/// The tests of its collection share one host, one at a time, starting on the Free plan: a test
/// sets the plan it needs first.
/// </summary>
public sealed class ProgramHost : IAsyncLifetime, IAsyncDisposable
{
    public const string Collection = "program-host";

    private IHost _host = null!;
    private readonly List<string> _log = [];

    public IServiceProvider Services => _host.Services;
    public McpClient Client { get; private set; } = null!;
    public TargetApi Target { get; } = new();
    /// <summary>The DNS stand-in the program's lookups go to (Dns:NameServer): a test sets the records a user would publish.</summary>
    public LocalDnsServer DnsServer { get; } = new();
    public string ConnectionString { get; private set; } = McpServerFixture.NewDatabase();
    public long OrganizationId { get; private set; }
    public string OrganizationPublicId { get; private set; } = "";
    public long UserId { get; private set; }
    /// <summary>The project made by create_project at start, the MCP session's context project.</summary>
    public string ProjectId { get; private set; } = "";
    public string ApiKey { get; private set; } = "";

    /// <summary>The caller of <see cref="Send{T}"/> and of the MCP server: the seeded owner's API key.</summary>
    public ClaimsPrincipal Principal { get; set; } = null!;

    /// <summary>Warnings and errors the program logged, for failure messages.</summary>
    public string Log { get { lock (_log) return string.Join('\n', _log); } }

    /// <param name="connectionString">An earlier host's database, to start the program again on it.</param>
    public static async Task<ProgramHost> StartAsync(IDictionary<string, string?>? settings = null, string? connectionString = null)
    {
        var host = new ProgramHost();
        if (connectionString is not null) host.ConnectionString = connectionString;
        await host.StartCoreAsync(settings);
        return host;
    }

    public Task InitializeAsync() { _shared = this; return StartCoreAsync(null); }

    /// <summary>The collection's host, which Hangfire's process-wide globals go back to when another host stops.</summary>
    private static ProgramHost? _shared;

    private async Task StartCoreAsync(IDictionary<string, string?>? settings)
    {
        await Target.StartAsync();
        Directory.CreateDirectory(Path.GetDirectoryName(ConnectionString["Data Source=".Length..])!);
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:DefaultConnection"] = ConnectionString,
            ["Dns:NameServer"] = DnsServer.EndPoint.ToString(),
            ["Documentation:AstroRenderer:AppPath"] = Path.Combine(AppContext.BaseDirectory, "AstroRenderer"),
        });
        if (settings is not null) builder.Configuration.AddInMemoryCollection(settings);
        builder.Logging.ClearProviders();
        builder.Logging.AddProvider(new ListLoggerProvider(_log));
        builder.Services.AddQualetroModules(builder.Configuration);

        var clientToServer = new Pipe();
        var serverToClient = new Pipe();
        ServerCommand.AddQualetroMcpServer(builder.Services)
            .WithStreamServerTransport(clientToServer.Reader.AsStream(), serverToClient.Writer.AsStream());
        builder.Services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(RouteTarget));

        _host = builder.Build();
        await QualetroComposition.EnsureSqliteDatabasesAsync(_host.Services, builder.Configuration);
        ApiKey = await SeedAsync();
        var (principal, error) = await DirectModeCaller.ResolveAsync(_host.Services, ApiKey);
        Assert.True(principal is not null, error);
        Principal = principal;
        UserId = long.Parse(principal.FindFirstValue("user_id")!);
        OrganizationId = long.Parse(principal.FindFirstValue("organization_id")!);

        DirectModeCaller.SignIn(_host.Services, principal);
        await _host.StartAsync();
        Client = await McpClient.CreateAsync(new StreamClientTransport(
            clientToServer.Writer.AsStream(), serverToClient.Reader.AsStream()));
        var (orgs, _) = await Call("list_organizations");
        OrganizationPublicId = orgs.GetProperty("organizations")[0].GetProperty("id").GetString()!;
        await SetContext(null);
        var (project, isError) = await Call("create_project", new() { ["name"] = "Host Project" });
        Assert.False(isError, project.ToString());
        ProjectId = project.GetProperty("id").GetString()!;
        await SetContext(ProjectId);
    }

    /// <summary>set_context on the organization and the given project (else the host's, once made).</summary>
    public async Task SetContext(string? projectId)
    {
        var args = new Dictionary<string, object?> { ["organizationId"] = OrganizationPublicId };
        if ((projectId ?? ProjectId) != "") args["projectId"] = projectId ?? ProjectId;
        var (json, isError) = await Call("set_context", args);
        Assert.False(isError, json.ToString());
    }

    /// <summary>The seeding step's commands: signup of a local owner and its organization, then an API key.</summary>
    private async Task<string> SeedAsync()
    {
        var subject = "local|" + Guid.NewGuid().ToString("N");
        var email = $"owner.{subject[^8..]}@example.com"; // one owner each start, also on an earlier host's database
        DirectModeCaller.SignIn(_host.Services, new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim("sub", subject), new Claim("email", email), new Claim("name", "Owner")], "Local")), path: "/");
        using var scope = _host.Services.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        var organization = await mediator.Send(new CompleteSignupCommand(
            Auth0Id: subject, Email: email, Name: "Owner", AvatarUrl: null, EmailVerified: true,
            OrgName: "Test Organization", OrgDescription: null, OrgSlug: SlugGenerator.Generate("Test Organization " + subject[^8..], "organization")));
        var userId = scope.ServiceProvider.GetRequiredService<Qualetro.Modules.Identity.Contracts.ICurrentUserService>().GetRequiredUserId();
        return (await mediator.Send(new CreateApiKeyCommand(organization.Id, "Direct Mode", userId))).ApiKey;
    }

    /// <summary>Sends a request through the program's mediator in a new scope, as <see cref="Principal"/>.</summary>
    public async Task<T> Send<T>(IRequest<T> request)
    {
        DirectModeCaller.SignIn(_host.Services, Principal);
        using var scope = _host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    /// <summary>Sends a request without a result, as <see cref="Send{T}"/>.</summary>
    public async Task Send(IRequest request)
    {
        DirectModeCaller.SignIn(_host.Services, Principal);
        using var scope = _host.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    /// <summary>Publishes an event through the program's mediator, as the module that owns it would.</summary>
    public async Task Publish(INotification notification)
    {
        DirectModeCaller.SignIn(_host.Services, Principal);
        using var scope = _host.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IMediator>().Publish(notification);
    }

    public Task<(JsonElement Json, bool IsError)> Call(string tool, Dictionary<string, object?>? args = null) =>
        McpServerFixture.Call(Client, tool, args);

    /// <summary>The test's own call: the organization on <paramref name="tier"/> in the billing stand-in.</summary>
    public void PutOnPaidPlan(PlanTier tier) =>
        ((UnpaidBillingModule)Services.GetRequiredService<IBillingModule>()).PutOnPaidPlan(OrganizationId, tier);

    /// <summary>
    /// Connections to <c>target.test</c> go to the test's listener; every other connection keeps the
    /// handler's own connect (SsrfGuard's where the module set it).
    /// </summary>
    private void RouteTarget(HttpMessageHandlerBuilder builder)
    {
        var sockets = builder.PrimaryHandler as SocketsHttpHandler;
        if (sockets is null)
        {
            if (builder.PrimaryHandler.GetType() != typeof(HttpClientHandler)) return;
            builder.PrimaryHandler = sockets = new SocketsHttpHandler();
        }
        var inner = sockets.ConnectCallback;
        sockets.ConnectCallback = async (context, ct) =>
        {
            if (inner is not null && context.DnsEndPoint.Host != TargetApi.Host)
                return await inner(context, ct);
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                if (context.DnsEndPoint.Host == TargetApi.Host)
                    await socket.ConnectAsync(IPAddress.Loopback, Target.Port, ct);
                else
                    await socket.ConnectAsync(context.DnsEndPoint, ct);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        };
    }

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        await _host.StopAsync();
        _host.Dispose();
        // Hangfire keeps its storage, activator and log provider process-wide; each host's start set them.
        if (_shared is { } shared && shared != this)
        {
            JobStorage.Current = shared.Services.GetRequiredService<JobStorage>();
            GlobalConfiguration.Configuration
                .UseActivator(new Hangfire.AspNetCore.AspNetCoreJobActivator(shared.Services.GetRequiredService<IServiceScopeFactory>()))
                .UseLogProvider(new Hangfire.AspNetCore.AspNetCoreLogProvider(shared.Services.GetRequiredService<ILoggerFactory>()));
        }
        await Target.DisposeAsync();
        DnsServer.Dispose();
    }

    async ValueTask IAsyncDisposable.DisposeAsync() => await DisposeAsync();

    private sealed class ListLoggerProvider(List<string> lines) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel)) lock (lines) lines.Add($"{logLevel}: {formatter(state, exception)} {exception}");
        }
        public void Dispose() { }
    }
}

/// <summary>
/// The test's target API: a loopback listener that the program reaches as <c>http://target.test/</c>.
/// <see cref="Handle"/> answers; <see cref="Requests"/> keeps what it received.
/// </summary>
public sealed class TargetApi : IAsyncDisposable
{
    public const string Host = "target.test";
    public const string Url = "http://target.test";

    private WebApplication _app = null!;
    public int Port { get; private set; }
    public List<TargetRequest> Requests { get; } = [];
    public Func<HttpContext, Task> Handle { get; set; } = context => context.Response.WriteAsJsonAsync(new { ok = true });

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.Run(async context =>
        {
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            lock (Requests)
                Requests.Add(new TargetRequest(context.Request.Method, context.Request.Path + context.Request.QueryString,
                    context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase), body));
            await Handle(context);
        });
        await _app.StartAsync();
        Port = new Uri(_app.Urls.First()).Port;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

public sealed record TargetRequest(string Method, string PathAndQuery, IReadOnlyDictionary<string, string> Headers, string Body);

[CollectionDefinition(ProgramHost.Collection)]
public class ProgramHostCollection : ICollectionFixture<ProgramHost>;
