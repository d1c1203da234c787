/*
 * Tests the Sellerix.ScopedConsoleLogger extensions, which take a configuration, through the same
 * TestApp harness. Besides the shared header, exception and clearProviders checks, it covers an
 * authenticated principal taking precedence over the bearer token. It also covers the userId
 * fallbacks and URL exclusion driven by the ScopedConsoleLoggerExcludedUrls:ExcludeUrl setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Sellerix.ScopedConsoleLogger;
using Xunit;
using static ScopedConsoleLoggerTests.TestApp;

namespace ScopedConsoleLoggerTests;

public class SellerixScopedConsoleLoggerTests
{
    private readonly CapturingLoggerProvider _logs = new();

    private Task Send(Action<HttpContext> request, string excludeUrl = null, RequestDelegate endpoint = null,
        ClaimsPrincipal user = null)
    {
        // The configuration holds only the exclusion key; a null excludeUrl leaves that key
        // without a value.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ScopedConsoleLoggerExcludedUrls:ExcludeUrl"] = excludeUrl
        }).Build();

        return SendAsync(_logs, web => web.AddScopedConsoleLogger(configuration), app => app.UseScopedConsoleLogger(),
            request, endpoint, user);
    }

    [Fact]
    public async Task BearerTokenGivesTheUserScope()
    {
        await Send(Get(Bearer(UserClaim("42"))));

        Assert.Matches(@"^HTTP/1\.1 GET / responded 200 in Elapsed:\d+\.\d{4} ms$", _logs.StatusLine.Message);
        Assert.Contains("userId:42", _logs.StatusLine.Scopes);
    }

    [Theory]
    [InlineData(true, "principal-id", false)]
    [InlineData(false, "token-id", true)]
    public async Task AuthenticatedPrincipalComesBeforeTheToken(bool hasClaim, string expectedUserId, bool logsError)
    {
        // An identity built with an authentication type counts as authenticated even with no
        // claims, so the principal is present but may lack an id.
        var claims = hasClaim ? new[] { UserClaim("principal-id") } : Array.Empty<Claim>();
        var user = new ClaimsPrincipal(new ClaimsIdentity(claims, "Test"));

        await Send(Get(Bearer(UserClaim("token-id"))), user: user);

        Assert.Contains($"userId:{expectedUserId}", _logs.StatusLine.Scopes);
        // With no id on the principal, the token's id is expected and an Error entry is expected
        // as well.
        Assert.Equal(logsError, _logs.Middleware.Any(e => e.Level == LogLevel.Error));
    }

    [Theory]
    [InlineData(null, "Non-Authorized", false)]
    [InlineData("no-claim", "Empty-Authorization", false)]
    [InlineData("Bearer not-a-jwt", "Unable-Read-JWT", true)]
    public async Task UserIdFallbacks(string authorization, string expectedUserId, bool logsError)
    {
        // "no-claim" stands for a readable JWT without a NameIdentifier, which this version
        // reports as Empty-Authorization where the older tests expect Empty-User.
        await Send(Get(authorization == "no-claim" ? Bearer(new Claim("name", "x")) : authorization));

        Assert.Contains($"userId:{expectedUserId}", _logs.StatusLine.Scopes);
        Assert.Equal(logsError, _logs.Middleware.Any(e => e.Level == LogLevel.Error && e.Exception != null));
    }

    /// <summary>
    /// Under All, /health/ready and /signalr are skipped but /healthz is logged, so /healthz does
    /// not count as a /health path.
    /// </summary>
    [Theory]
    [InlineData("None", "/health", true)]
    [InlineData("SignalR", "/signalr/hub", false)]
    [InlineData("SignalR", "/health", true)]
    [InlineData("HealthChecks", "/health", false)]
    [InlineData("HealthChecks", "/signalr", true)]
    [InlineData("All", "/health/ready", false)]
    [InlineData("All", "/signalr", false)]
    [InlineData("All", "/healthz", true)]
    public async Task ExcludedUrlsFollowTheSetting(string excludeUrl, string path, bool logged)
    {
        await Send(Get(null, path), excludeUrl);

        // A skipped request must leave no middleware entry at all, not even the status line.
        Assert.Equal(logged, _logs.Middleware.Any());
    }

    [Fact]
    public async Task ServerErrorLogsHeadersWithoutCredentials()
    {
        // A 503 is expected to log the headers just as the older tests expect for 500.
        await Send(WithCredentials, endpoint: Status(503));

        AssertHeadersWithoutCredentials(_logs, 503);
    }

    [Fact]
    public Task ExceptionIsLoggedAs500AndRethrown() =>
        AssertLoggedAs500AndRethrown(_logs, endpoint => Send(Get(null), endpoint: endpoint));

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ClearProvidersLeavesOnlyTheConsole(bool onWebHostBuilder)
    {
        // An empty configuration is enough for registration.
        var configuration = new ConfigurationBuilder().Build();

        AssertOnlyConsole(host => onWebHostBuilder
            ? host.ConfigureWebHost(web => web.AddScopedConsoleLogger(configuration, clearProviders: true))
            : host.AddScopedConsoleLogger(configuration, clearProviders: true));
    }
}
