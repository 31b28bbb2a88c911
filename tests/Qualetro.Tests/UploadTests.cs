using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Azure.Storage.Blobs;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Mcp.Cli.Hosting;
using Qualetro.Modules.Documentation.Application.Commands.CreateDocumentation;
using Qualetro.Modules.Documentation.Application.Commands.DeleteBrandingAsset;
using Qualetro.Modules.Documentation.Application.Commands.DeleteCustomFont;
using Qualetro.Modules.Documentation.Application.Commands.UploadBrandingAsset;
using Qualetro.Modules.Documentation.Application.Commands.UploadCustomFont;
using Qualetro.Modules.Documentation.Application.Commands.UploadDocImage;
using Qualetro.Modules.Documentation.Application.Queries.GetBrandingAsset;
using Qualetro.Modules.Identity.Application.Commands.RemoveOrganizationLogo;
using Qualetro.Modules.Identity.Application.Commands.UploadOrganizationLogo;
using Qualetro.Modules.Identity.Application.Commands.UploadUserAvatar;
using Qualetro.Shared.Exceptions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// The program hosted in the test with the public-assets storage (ConnectionStrings:PublicAssetsStorage)
/// on Azurite: the one .ci/run started (its connection string in the environment), else one
/// started here on a free loopback port and stopped at the end. Without Azurite installed
/// (<c>azurite-blob</c> on PATH) the tests are skipped.
/// </summary>
public sealed class AzuriteProgramHost : IAsyncLifetime
{
    private const string Setting = "ConnectionStrings:PublicAssetsStorage";
    private Process? _azurite;
    private string? _dataFolder;

    public ProgramHost Host { get; private set; } = null!;
    public HttpClient Http { get; } = new();
    public Guid DocumentationId { get; private set; }
    public string? SkipReason { get; private set; }

    public async Task InitializeAsync()
    {
        // If the variable is set, the Azurite already running is used. It is written with "__" for
        // ":", the form .NET reads nested keys from in environment variables. Otherwise one is
        // started here.
        var connectionString = Environment.GetEnvironmentVariable(Setting.Replace(":", "__")) ?? await StartAzuriteAsync();
        // Null only when Azurite could not be started. Host then stays unset and every test skips
        // on SkipReason.
        if (connectionString is null) return;
        Host = await ProgramHost.StartAsync(new Dictionary<string, string?> { [Setting] = connectionString });
        // One documentation serves all tests of the fixture, and its id names the portal folder
        // the assets go to.
        DocumentationId = (await Host.Send(new CreateDocumentationCommand(Guid.Parse(Host.ProjectId), Host.OrganizationId, Host.UserId))).Id;
    }

    private async Task<string?> StartAzuriteAsync()
    {
        // Binding port 0 finds a free port, which is released again so Azurite can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Azurite keeps its data here, and the folder is deleted on disposal.
        _dataFolder = Directory.CreateTempSubdirectory("azurite").FullName;
        try
        {
            // Process.Start throws Win32Exception when azurite-blob cannot be found or run, which
            // becomes a skip.
            _azurite = Process.Start(new ProcessStartInfo("azurite-blob",
                ["--blobHost", "127.0.0.1", "--blobPort", port.ToString(), "--location", _dataFolder, "--disableTelemetry", "--skipApiVersionCheck", "--silent"])
                { RedirectStandardOutput = true, RedirectStandardError = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            SkipReason = "Azurite is not installed (npm install -g azurite@3.37.0).";
            return null;
        }
        // Waits until Azurite accepts connections: up to 100 tries, 100 ms apart, about 10
        // seconds.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                break;
            }
            catch (SocketException) { await Task.Delay(100); }
        }
        // Azurite's fixed development account. The blob endpoint names the account in its path, as
        // Azurite's URLs do.
        return "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;" +
            "AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;" +
            $"BlobEndpoint=http://127.0.0.1:{port}/devstoreaccount1;";
    }

    /// <summary>The documentation's portal folder in the public container, against which the relative asset URLs resolve.</summary>
    public string PortalUrl => Host.Services.GetRequiredKeyedService<BlobServiceClient>("public-assets")
        .GetBlobContainerClient("portals").Uri + "/" + DocumentationId;

    public async Task DisposeAsync()
    {
        // Host is null when initialization returned early.
        if (Host is not null) await Host.DisposeAsync();
        Http.Dispose();
        // Azurite is stopped only if it was started here. Its exit is awaited before its data
        // folder is deleted.
        if (_azurite is not null)
        {
            _azurite.Kill();
            await _azurite.WaitForExitAsync();
        }
        if (_dataFolder is not null) Directory.Delete(_dataFolder, recursive: true);
    }
}

/// <summary>
/// The uploads of Identity (organization logo, user avatar) and of Documentation (branding assets,
/// custom fonts, doc images) through the program's mediator, read back over HTTP at the URLs the
/// code returns, each group with one file that the code refuses.
/// Its own host runs in the collection of the shared one, so the two never run jobs at once.
/// </summary>
[Collection(ProgramHost.Collection)]
public class UploadTests(AzuriteProgramHost storage) : IClassFixture<AzuriteProgramHost>
{
    private ProgramHost Host => storage.Host;

    /// <summary>
    /// A solid-colour image of the given size, encoded as PNG unless another encoder is given.
    /// Different sizes or colours give a replacement different bytes.
    /// </summary>
    private static byte[] Image(int width, int height, Color color, IImageEncoder? encoder = null)
    {
        using var image = new Image<Rgba32>(width, height, color.ToPixel<Rgba32>());
        using var stream = new MemoryStream();
        image.Save(stream, encoder ?? new PngEncoder());
        return stream.ToArray();
    }

    private async Task<(HttpStatusCode Status, byte[] Body, string? ContentType)> Get(string url)
    {
        using var response = await storage.Http.GetAsync(url);
        // MediaType leaves out parameters such as a charset, so the type compares exactly.
        return (response.StatusCode, await response.Content.ReadAsByteArrayAsync(), response.Content.Headers.ContentType?.MediaType);
    }

    private async Task AssertServed(string url, byte[] bytes, string contentType)
    {
        var (status, body, type) = await Get(url);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(bytes, body);
        Assert.Equal(contentType, type);
    }

    /// <summary>
    /// A removed blob answers 404.
    /// </summary>
    private async Task AssertGone(string url) => Assert.Equal(HttpStatusCode.NotFound, (await Get(url)).Status);

    [SkippableFact]
    public async Task Organization_logo_is_stored_replaced_by_another_format_refused_as_text_and_removed()
    {
        Skip.If(storage.SkipReason is not null, storage.SkipReason);
        var organization = Guid.Parse(Host.OrganizationPublicId);
        var png = Image(8, 8, Color.Red);
        var pngUrl = await Host.Send(new UploadOrganizationLogoCommand(organization, new MemoryStream(png), "logo.png", "image/png", png.Length, Host.UserId));
        await AssertServed(pngUrl, png, "image/png");

        // The type is taken from the bytes, not the declared content type; the .png blob goes.
        var jpeg = Image(8, 8, Color.Blue, new JpegEncoder());
        // JPEG bytes declared as logo.png and image/png. The stored type follows the bytes, so the
        // URL ends in .jpg.
        var jpegUrl = await Host.Send(new UploadOrganizationLogoCommand(organization, new MemoryStream(jpeg), "logo.png", "image/png", jpeg.Length, Host.UserId));
        Assert.EndsWith(".jpg", jpegUrl);
        await AssertServed(jpegUrl, jpeg, "image/jpeg");
        await AssertGone(pngUrl);

        var text = "<html>not an image</html>"u8.ToArray();
        // Text under an image name and type is refused because of its content.
        var refused = await Assert.ThrowsAsync<ValidationException>(() => Host.Send(
            new UploadOrganizationLogoCommand(organization, new MemoryStream(text), "logo.png", "image/png", text.Length, Host.UserId)));
        Assert.Equal("INVALID_FILE_TYPE", refused.Code);
        // The refused upload leaves the current logo in place.
        await AssertServed(jpegUrl, jpeg, "image/jpeg");

        await Host.Send(new RemoveOrganizationLogoCommand(organization, Host.UserId));
        await AssertGone(jpegUrl);
    }

    [SkippableFact]
    public async Task User_avatar_is_stored_and_replaced_under_its_name_and_refused_over_1_MB()
    {
        Skip.If(storage.SkipReason is not null, storage.SkipReason);
        var first = Image(4, 4, Color.Green);
        var url = await Host.Send(new UploadUserAvatarCommand(Host.UserId, new MemoryStream(first), "me.png", "image/png", first.Length));
        await AssertServed(url, first, "image/png");

        var second = Image(6, 6, Color.Yellow);
        // A replacement keeps the same URL and overwrites the bytes.
        Assert.Equal(url, await Host.Send(new UploadUserAvatarCommand(Host.UserId, new MemoryStream(second), "me.png", "image/png", second.Length)));
        await AssertServed(url, second, "image/png");

        // One byte past 1 MiB (1,048,576 + 1). It starts with a valid PNG, so size is the only
        // reason to refuse it.
        var large = new byte[1_048_577];
        Image(1, 1, Color.Black).CopyTo(large, 0);
        var refused = await Assert.ThrowsAsync<ValidationException>(() => Host.Send(
            new UploadUserAvatarCommand(Host.UserId, new MemoryStream(large), "big.png", "image/png", large.Length)));
        Assert.Equal("FILE_TOO_LARGE", refused.Code);
        // The refused upload leaves the earlier avatar as it was.
        await AssertServed(url, second, "image/png");
    }

    [SkippableFact]
    public async Task Branding_asset_is_stored_in_the_portal_read_back_replaced_and_deleted_and_a_large_favicon_refused()
    {
        Skip.If(storage.SkipReason is not null, storage.SkipReason);
        var (project, doc) = (Guid.Parse(Host.ProjectId), storage.DocumentationId);
        var logo = Image(10, 5, Color.Red);
        var result = await Host.Send(new UploadBrandingAssetCommand(project, doc, new MemoryStream(logo), "logo.png", BrandingAssetKind.Logo, Host.UserId));
        // The URL is relative to the portal folder, and its name comes from the asset kind, not
        // the uploaded file name.
        Assert.Equal("/assets/branding/logo.png", result.AssetUrl);
        await AssertServed(storage.PortalUrl + result.AssetUrl, logo, "image/png");

        var replacement = Image(12, 6, Color.Blue);
        // Uploaded as new.png, yet served at the same logo.png URL.
        await Host.Send(new UploadBrandingAssetCommand(project, doc, new MemoryStream(replacement), "new.png", BrandingAssetKind.Logo, Host.UserId));
        await AssertServed(storage.PortalUrl + result.AssetUrl, replacement, "image/png");
        // Reads the asset back through the program, not over HTTP.
        var download = await Host.Send(new GetBrandingAssetQuery(project, doc, BrandingAssetKind.Logo));
        using (var read = new MemoryStream())
        {
            await download.Content.CopyToAsync(read);
            Assert.Equal(replacement, read.ToArray());
            Assert.Equal("image/png", download.ContentType);
        }

        // One byte past 256 KiB (262,144 + 1), with a valid PNG at the start. It is refused, and
        // nothing is stored at the favicon URL.
        var favicon = new byte[256 * 1024 + 1];
        Image(1, 1, Color.Black).CopyTo(favicon, 0);
        await Assert.ThrowsAsync<ValidationException>(() => Host.Send(
            new UploadBrandingAssetCommand(project, doc, new MemoryStream(favicon), "favicon.png", BrandingAssetKind.Favicon, Host.UserId)));
        await AssertGone(storage.PortalUrl + "/assets/branding/favicon.png");

        await Host.Send(new DeleteBrandingAssetCommand(project, doc, BrandingAssetKind.Logo, Host.UserId));
        await AssertGone(storage.PortalUrl + result.AssetUrl);
        // After deletion the query returns null.
        Assert.Null(await Host.Send(new GetBrandingAssetQuery(project, doc, BrandingAssetKind.Logo)));
    }

    [SkippableFact]
    public async Task Custom_font_is_stored_as_woff2_under_its_sanitized_name_and_deleted_and_a_ttf_refused()
    {
        Skip.If(storage.SkipReason is not null, storage.SkipReason);
        var (project, doc) = (Guid.Parse(Host.ProjectId), storage.DocumentationId);
        // The wOF2 signature followed by filler bytes. "../My Font.woff2" is stored as
        // My_Font.woff2: the path part is dropped and the space becomes an underscore.
        byte[] font = [.. "wOF2"u8, 0, 1, 0, 0, 42, 7];
        var result = await Host.Send(new UploadCustomFontCommand(project, doc, new MemoryStream(font), "../My Font.woff2", IsCodeFont: true, Host.UserId));
        Assert.Equal("/assets/fonts/My_Font.woff2", result.FontUrl);
        await AssertServed(storage.PortalUrl + result.FontUrl, font, "font/woff2");

        // Bytes without the wOF2 signature, under a .ttf name, are refused.
        byte[] ttf = [0, 1, 0, 0, 0, 12, 0, 128];
        await Assert.ThrowsAsync<ValidationException>(() => Host.Send(
            new UploadCustomFontCommand(project, doc, new MemoryStream(ttf), "body.ttf", IsCodeFont: false, Host.UserId)));
        // Nothing appears where the refused font would have been stored.
        await AssertGone(storage.PortalUrl + "/assets/fonts/body.ttf.woff2");

        // IsCodeFont true deletes the code font uploaded above.
        await Host.Send(new DeleteCustomFontCommand(project, doc, IsCodeFont: true, Host.UserId));
        await AssertGone(storage.PortalUrl + result.FontUrl);
    }

    [SkippableFact]
    public async Task Doc_image_is_stored_under_a_new_name_with_its_size_and_a_text_file_refused()
    {
        Skip.If(storage.SkipReason is not null, storage.SkipReason);
        var (project, doc) = (Guid.Parse(Host.ProjectId), storage.DocumentationId);
        var gif = Image(40, 30, Color.Green, new GifEncoder());
        var first = await Host.Send(new UploadDocImageCommand(project, doc, new MemoryStream(gif), "diagram.gif", Host.UserId));
        // The same bytes and name uploaded twice give two URLs, so each upload gets a new name.
        var second = await Host.Send(new UploadDocImageCommand(project, doc, new MemoryStream(gif), "diagram.gif", Host.UserId));
        Assert.NotEqual(first.ImageUrl, second.ImageUrl);
        // Unlike branding assets and fonts, doc image URLs come back absolute.
        Assert.StartsWith(storage.PortalUrl + "/assets/images/", first.ImageUrl);
        // Width and height are those of the image read from the bytes, 40 by 30.
        Assert.Equal((40, 30), (first.Width, first.Height));
        await AssertServed(first.ImageUrl, gif, "image/gif");
        await AssertServed(second.ImageUrl, gif, "image/gif");

        var text = "just text"u8.ToArray();
        // Text under a .png name is refused.
        await Assert.ThrowsAsync<ValidationException>(() => Host.Send(
            new UploadDocImageCommand(project, doc, new MemoryStream(text), "notes.png", Host.UserId)));
    }
}
