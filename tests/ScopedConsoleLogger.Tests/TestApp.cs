/*
 * Holds the harness shared by both versions' tests. SendAsync builds and starts a test-server
 * host, lets the caller register and insert the logger, adds the capturing provider, and can set a
 * principal ahead of the middleware. It then sends one request to a terminal endpoint. The other
 * helpers shape requests, tokens and endpoints, and the Assert methods hold the checks common to
 * both versions.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Xunit;

namespace ScopedConsoleLoggerTests;

/// <summary>
/// Runs one request through a test server that joins the logger as an app does, and the checks that both
/// versions share.
/// </summary>
public static class TestApp
{
    public static async Task SendAsync(CapturingLoggerProvider logs, Action<IWebHostBuilder> addLogger,
        Action<IApplicationBuilder> useLogger, Action<HttpContext> request, RequestDelegate endpoint = null,
        ClaimsPrincipal user = null)
    {
        // The host is disposed when the method returns, after its single request completes.
        using var host = await new HostBuilder().ConfigureWebHost(web =>
        {
            web.UseTestServer();
            addLogger(web);
            // Registered after addLogger, so a provider clear done there cannot remove the
            // capture.
            web.ConfigureLogging(logging => logging.AddProvider(logs));
            web.Configure(app =>
            {
                // Stands for an app's authentication, which sets the principal before the logger runs.
                if (user != null)
                {
                    app.Use((context, next) =>
                    {
                        context.User = user;
                        return next(context);
                    });
                }

                useLogger(app);
                // The default endpoint writes nothing, leaving the status at 200.
                app.Run(endpoint ?? (_ => Task.CompletedTask));
            });
        }).StartAsync();

        // An exception from the pipeline surfaces from this await, which
        // AssertLoggedAs500AndRethrown depends on.
        await host.GetTestServer().SendAsync(request);
    }

    /// <summary>
    /// A null authorization leaves the header absent, while an empty string sets an empty header.
    /// </summary>
    public static Action<HttpContext> Get(string authorization, string path = "/") => context =>
    {
        context.Request.Path = path;
        if (authorization != null)
        {
            context.Request.Headers.Authorization = authorization;
        }
    };

    /// <summary>
    /// Builds an unsigned token holding only the given claims; nothing here validates it, it only
    /// needs to be readable.
    /// </summary>
    public static string Bearer(params Claim[] claims) =>
        "Bearer " + new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: claims));

    public static Claim UserClaim(string id) => new(ClaimTypes.NameIdentifier, id);

    public static readonly Action<HttpContext> WithCredentials = context =>
    {
        context.Request.Headers.Authorization = Bearer(UserClaim("42"));
        context.Request.Headers.Cookie = "session=secret";
        context.Request.Headers["X-Trace"] = "t1";
    };

    public static RequestDelegate Status(int statusCode) => context =>
    {
        context.Response.StatusCode = statusCode;
        return Task.CompletedTask;
    };

    /// <summary>
    /// The headers of a <see cref="WithCredentials"/> request, then the status line, both inside the host scope.
    /// </summary>
    public static void AssertHeadersWithoutCredentials(CapturingLoggerProvider logs, int statusCode)
    {
        // Assert.Collection requires exactly two middleware entries, the headers first and the
        // status line second.
        Assert.Collection(logs.Middleware, headers =>
        {
            Assert.Contains("[X-Trace, t1]", headers.Message);
            Assert.DoesNotContain("Authorization", headers.Message);
            Assert.DoesNotContain("Cookie", headers.Message);
            // The last two scopes must be the user scope, then the request's host.
            Assert.Equal(["userId:42", "localhost"], headers.Scopes.TakeLast(2));
        }, statusLine =>
        {
            Assert.Contains($" responded {statusCode} ", statusLine.Message);
            Assert.Equal(["userId:42", "localhost"], statusLine.Scopes.TakeLast(2));
        });
    }

    public static async Task AssertLoggedAs500AndRethrown(CapturingLoggerProvider logs, Func<RequestDelegate, Task> send)
    {
        var thrown = new InvalidOperationException("downstream");

        // The same exception instance, not a wrapper, must reach the caller.
        Assert.Same(thrown, await Assert.ThrowsAsync<InvalidOperationException>(() => send(_ => throw thrown)));

        // On the exception path, one Error entry is expected and no separate header entry.
        var entry = Assert.Single(logs.Middleware);
        Assert.Equal(LogLevel.Error, entry.Level);
        Assert.Contains(" responded 500 ", entry.Message);
        Assert.Same(thrown, entry.Exception);
    }

    /// <summary>
    /// Adds the logger to a host that already has another provider, and checks that the console is the only provider left.
    /// </summary>
    public static void AssertOnlyConsole(Func<IHostBuilder, IHostBuilder> addLogger)
    {
        using var host = addLogger(new HostBuilder()
            .ConfigureLogging(logging => logging.AddProvider(new CapturingLoggerProvider()))).Build();

        // Single fails if the capturing provider added before the logger is still registered.
        Assert.IsType<ConsoleLoggerProvider>(Assert.Single(host.Services.GetServices<ILoggerProvider>()));
    }
}
