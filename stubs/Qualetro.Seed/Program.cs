// Seeding step for the stand-in (SQLite) database: makes a new user's first steps through
// Identity's own commands, as the product's signup would: the signed-in owner completes signup
// (CompleteSignupCommand: the user and the organization), then creates an API key for it
// (CreateApiKeyCommand). The key is printed on stdout (once; only its hash is stored); messages go
// to stderr. The owner signs in as a local identity ("local|<id>"), since Auth0 is not here.
//
//   ConnectionStrings__DefaultConnection="Data Source=qualetro.db" qualetro-seed [--email E] [--name N] [--org O]
using System.Security.Claims;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Mcp.Cli.Hosting;
using Qualetro.Modules.Identity.Application.Commands.CompleteSignup;
using Qualetro.Modules.Identity.Application.Commands.CreateApiKey;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.Text;

string Option(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var email = Option("--email", "owner@example.com");
var name = Option("--name", "Owner");
var orgName = Option("--org", "My Organization");

var builder = QualetroComposition.CreateHostBuilder();
if (string.IsNullOrWhiteSpace(builder.Configuration.GetConnectionString("DefaultConnection")))
{
    Console.Error.WriteLine("ConnectionStrings__DefaultConnection is not set (e.g. \"Data Source=qualetro.db\").");
    return 1;
}
using var host = builder.Build();
await QualetroComposition.EnsureSqliteDatabasesAsync(host.Services, builder.Configuration);

var subject = "local|" + Guid.NewGuid().ToString("N");
DirectModeCaller.SignIn(host.Services, new ClaimsPrincipal(new ClaimsIdentity(
    [new Claim("sub", subject), new Claim("email", email), new Claim("name", name)], "Local")), path: "/");

try
{
    Qualetro.Modules.Identity.Contracts.Dtos.OrganizationDto organization;
    using (var scope = host.Services.CreateScope())
    {
        organization = await scope.ServiceProvider.GetRequiredService<IMediator>().Send(new CompleteSignupCommand(
            Auth0Id: subject, Email: email, Name: name, AvatarUrl: null, EmailVerified: true,
            OrgName: orgName, OrgDescription: null, OrgSlug: SlugGenerator.Generate(orgName, "organization")));
    }

    using (var scope = host.Services.CreateScope())
    {
        var userId = scope.ServiceProvider.GetRequiredService<ICurrentUserService>().GetRequiredUserId();
        var key = await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
            new CreateApiKeyCommand(organization.Id, "Direct Mode", userId));
        Console.Error.WriteLine($"Organization '{organization.Name}' ({organization.Id}), owner {email}, API key '{key.Name}' ({key.KeyPrefix}...):");
        Console.WriteLine(key.ApiKey);
    }
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine($"Seeding failed: {ex.Message}");
    return 1;
}
