using System.Net;
using Qualetro.Shared.Security;
using Xunit;

namespace Qualetro.Tests;

/// <summary>SsrfGuard's address rule, which test runs, monitors, scans and webhooks rest on.</summary>
public class SsrfGuardTests
{
    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("::1", true)]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.16.0.1", true)]
    [InlineData("192.168.1.1", true)]
    [InlineData("169.254.169.254", true)]
    [InlineData("::ffff:127.0.0.1", true)]
    [InlineData("fd00::1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("8.8.8.8", false)]
    [InlineData("2606:4700::1111", false)]
    public void IsBlockedIp_blocks_non_public_addresses(string ip, bool blocked) =>
        Assert.Equal(blocked, SsrfGuard.IsBlockedIp(IPAddress.Parse(ip)));

    /// <summary>
    /// A non-http scheme, localhost, a private literal and text that is not a URL must each throw
    /// SsrfBlockedException.
    /// </summary>
    [Theory]
    [InlineData("ftp://example.com/file")]
    [InlineData("http://localhost:8080/")]
    [InlineData("http://10.0.0.5/admin")]
    [InlineData("not a url")]
    public async Task ValidateUrlAsync_refuses_internal_or_non_http_targets(string url) =>
        await Assert.ThrowsAsync<SsrfBlockedException>(() => SsrfGuard.ValidateUrlAsync(url).AsTask());
}
