/*
 * Tests the extension methods of the older ScopedConsoleLogger namespace by sending one request
 * through TestApp and checking the captured middleware entries. The cases cover the userId scope
 * taken from the Authorization header, header logging without credentials on a 500, an exception
 * logged as 500 and rethrown, and clearProviders leaving only the console.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScopedConsoleLogger;
using Xunit;
using static ScopedConsoleLoggerTests.TestApp;

namespace ScopedConsoleLoggerTests;

/// <summary>
/// The older version, in the ScopedConsoleLogger namespace.
/// </summary>
public class OlderScopedConsoleLoggerTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test case, so every case starts with an empty
    /// capture.
    /// </summary>
    private readonly CapturingLoggerProvider _logs = new();

    /// <summary>
    /// This version is registered without a configuration argument.
    /// </summary>
    private Task Send(Action<HttpContext> request, RequestDelegate endpoint = null) =>
        SendAsync(_logs, web => web.AddScopedConsoleLogger(), app => app.UseScopedConsoleLogger(), request, endpoint);

    [Theory]
    [InlineData("with-claim", "42", false)]
    [InlineData(null, "Non-Authorized", false)]
    [InlineData("", "Empty-Authorization", false)]
    [InlineData("no-claim", "Empty-User", false)]
    [InlineData("Bearer not-a-jwt", "Unable-Read-JWT", true)]
    public async Task UserIdFromTheBearerToken(string authorization, string expectedUserId, bool logsError)
    {
        // For example, "with-claim" becomes a bearer JWT carrying NameIdentifier 42, so the
        // expected scope is userId:42. Null and the empty string pass through unchanged, as a
        // missing and an empty header.
        await Send(Get(authorization switch
        {
            "with-claim" => Bearer(UserClaim("42")),
            "no-claim" => Bearer(new Claim("name", "x")),
            _ => authorization
        }));

        // The elapsed time must be printed with exactly four decimal places.
        Assert.Matches(@"^HTTP/1\.1 GET / responded 200 in Elapsed:\d+\.\d{4} ms$", _logs.StatusLine.Message);
        Assert.Contains($"userId:{expectedUserId}", _logs.StatusLine.Scopes);
        // Only the unparsable token is expected to produce an Error entry that carries an
        // exception.
        Assert.Equal(logsError, _logs.Middleware.Any(e => e.Level == LogLevel.Error && e.Exception != null));
    }

    [Fact]
    public async Task ServerErrorLogsHeadersWithoutCredentialsAndTheStatusOnce()
    {
        await Send(WithCredentials, Status(500));

        AssertHeadersWithoutCredentials(_logs, 500);
    }

    [Fact]
    public Task ExceptionIsLoggedAs500AndRethrown() =>
        AssertLoggedAs500AndRethrown(_logs, endpoint => Send(Get(null), endpoint));

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ClearProvidersLeavesOnlyTheConsole(bool onWebHostBuilder)
    {
        // Covers both overloads, on the web host builder and on the generic host builder.
        AssertOnlyConsole(host => onWebHostBuilder
            ? host.ConfigureWebHost(web => web.AddScopedConsoleLogger(clearProviders: true))
            : host.AddScopedConsoleLogger(clearProviders: true));
    }
}
