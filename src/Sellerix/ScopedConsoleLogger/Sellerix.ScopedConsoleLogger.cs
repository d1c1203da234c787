/*
 * Times each HTTP request and writes one console log entry per request inside a logging scope that
 * carries the caller's user id. The id comes from the authenticated principal's NameIdentifier
 * claim, or else from the same claim in a JWT parsed from the Authorization header. Responses of
 * 500 or above also log the request headers, minus Authorization and Cookie, inside a host scope.
 * Exceptions from later middleware are logged as 500 and rethrown. The startup extensions bind the
 * ExcludeUrls option, which can skip /health or /signalr paths, and add the console provider;
 * UseScopedConsoleLogger puts the middleware into the pipeline.
 */
using System;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sellerix.Configuration.Interfaces;

namespace Sellerix.ScopedConsoleLogger;

internal class ScopedConsoleLoggerMiddleware
{
    private const string MessageTemplate =
        "{RequestProtocol} {RequestMethod} {RequestPath} responded {StatusCode} in Elapsed:{Elapsed:0.0000} ms";

    private const string UserTemplate = "userId:{UserId}";
    private const string RequestHeadersTemplate = "{RequestHeaders}";
    private const string RequestHostTemplate = "{RequestHost}";

    private static ILogger<ScopedConsoleLoggerMiddleware> _logger;

    private readonly RequestDelegate _next;
    /// <summary>
    /// AsyncLocal gives each async request flow its own Stopwatch, so concurrent requests through
    /// one middleware instance do not share timing.
    /// </summary>
    private readonly AsyncLocal<Stopwatch> _stopwatch;
    private readonly IOptionsMonitor<ExcludeUrls> _excludedUrls;

    public ScopedConsoleLoggerMiddleware(RequestDelegate next, ILogger<ScopedConsoleLoggerMiddleware> logger,
        IOptionsMonitor<ExcludeUrls> excludedUrls)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));

        _logger = logger;
        _stopwatch = new AsyncLocal<Stopwatch>();
        _excludedUrls = excludedUrls;
    }

    public async Task InvokeAsync(HttpContext httpContext)
    {
        if (httpContext is null)
        {
            throw new ArgumentNullException(nameof(httpContext));
        }

        if (IsExcludedUrl(httpContext))
        {
            await _next.Invoke(httpContext);
            return;
        }

        // Creates a stopwatch only when this flow has none. If LogScoped is called without this
        // step, Value stays null and the elapsed time is logged as null.
        _stopwatch.Value ??= new Stopwatch();

        await LogScoped(httpContext);
    }

    public async Task LogScoped(HttpContext httpContext)
    {
        try
        {
            _stopwatch.Value?.Restart();

            var (userId, isAuthenticated) = GetUserIdFromIdentity(httpContext);

            // Falls back to the header token when there is no authenticated identity or its claim
            // is missing.
            userId = isAuthenticated ? userId : GetUserIdFromJwtToken(httpContext);

            // Entries written inside this block carry the userId scope.
            using (_logger.BeginScope(UserTemplate, userId))
            {
                await _next.Invoke(httpContext);

                // Stopped as soon as the downstream pipeline returns, so the time excludes the
                // header filtering and logging below.
                _stopwatch.Value?.Stop();

                var statusCode = httpContext.Response?.StatusCode;

                // statusCode is nullable. A null status compares as false and takes the default
                // branch. For example, 503 takes the true branch and 404 the default one.
                switch (statusCode >= 500)
                {
                    case true:
                    {
                        var requestHeaders = httpContext.Request.Headers
                            .Where(h => !IsSensitiveHeader(h.Key))
                            .ToDictionary(h => h.Key, h => h.Value);
                        using (_logger.BeginScope(RequestHostTemplate, httpContext.Request.Host))
                        {
                            _logger.LogInformation(RequestHeadersTemplate, requestHeaders);

                            _logger.LogInformation(MessageTemplate, httpContext.Request.Protocol,
                                httpContext.Request.Method,
                                httpContext.Request.Path,
                                statusCode,
                                _stopwatch.Value?.Elapsed.TotalMilliseconds);
                        }
                    }
                        break;
                    default:
                        _logger.LogInformation(MessageTemplate, httpContext.Request.Protocol, httpContext.Request.Method,
                            httpContext.Request.Path,
                            statusCode,
                            _stopwatch.Value?.Elapsed.TotalMilliseconds);
                        break;
                }
            }
        }
        catch (Exception exception)
        {
            // Always logs status 500, whatever the response held. The bare throw keeps the
            // original stack for outer handlers.
            _stopwatch.Value?.Stop();

            _logger.LogError(exception,
                MessageTemplate,
                httpContext.Request.Protocol,
                httpContext.Request.Method,
                httpContext.Request.Path,
                500,
                _stopwatch.Value?.Elapsed.TotalMilliseconds);
            throw;
        }
    }

    private static bool IsSensitiveHeader(string headerName)
    {
        return string.Equals(headerName, "Authorization", StringComparison.OrdinalIgnoreCase)
               || string.Equals(headerName, "Cookie", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsExcludedUrl(HttpContext httpContext)
    {
        var isHealthCheck = httpContext.Request.Path.StartsWithSegments("/health");
        var isSignalr = httpContext.Request.Path.StartsWithSegments("/signalr");

        // Because the enum has Flags, the combination SignalR|HealthChecks equals All (3). Any
        // value outside 0–3 throws here, before the request is timed. StartsWithSegments matches
        // "/health" and "/health/live" but not "/healthz".
        return _excludedUrls.CurrentValue.ExcludeUrl switch
        {
            ExcludeUrlsEnum.None => false,
            ExcludeUrlsEnum.SignalR => isSignalr,
            ExcludeUrlsEnum.HealthChecks => isHealthCheck,
            ExcludeUrlsEnum.All => isHealthCheck || isSignalr,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    private string GetUserIdFromJwtToken(HttpContext httpContext)
    {
        // A missing header gives an empty string. Split then yields [""], which returns
        // "Non-Authorized". For "Bearer abc", the token is "abc". A value with no space is used
        // whole.
        var bearerHeader = httpContext.Request.Headers.Authorization.ToString();

        var jwtToken = bearerHeader.Split(' ').LastOrDefault();

        if (string.IsNullOrWhiteSpace(jwtToken))
        {
            return "Non-Authorized";
        }

        try
        {
            // A malformed token throws here. The catch logs it and the method returns
            // "Unable-Read-JWT".
            var token = new JwtSecurityTokenHandler().ReadJwtToken(jwtToken);

            return token.Claims
                    .FirstOrDefault(x => x.Type == ClaimTypes.NameIdentifier)?.Value
                ?? "Empty-Authorization";
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Unable to read JWT from Authorization header");
        }

        return "Unable-Read-JWT";
    }

    /// <summary>
    /// The flag is true only when a non-empty id was found. The caller uses it to decide whether to
    /// try the JWT.
    /// </summary>
    private (string userId, bool result) GetUserIdFromIdentity(HttpContext httpContext)
    {
        var principal = httpContext.User;

        // httpContext.User.Identity not exist on public endpoints
        if (principal.Identity is not { IsAuthenticated: true })
        {
            return ("Non-Authorized", false);
        }

        try
        {
            var userId = principal.FindFirstValue(ClaimTypes.NameIdentifier);

            if (string.IsNullOrEmpty(userId))
            {
                // Caught just below, so the missing claim is logged and the method returns
                // "Empty-Authorization".
                throw new Exception("ClaimsPrincipal not contains ClaimTypes.NameIdentifier not exist for authenticated request");
            }

            return (userId, true);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, exception.Message);
        }

        return ("Empty-Authorization", false);
    }
}

public static class ScopedConsoleLoggerStartup
{
    // .ConfigureServices + .ConfigureLogging
    public static void AddScopedConsoleLogger(this IWebHostBuilder webHostBuilder, IConfiguration configuration,
        bool clearProviders = false)
    {
        // clearProviders removes every logging provider registered so far before the console
        // provider is added.
        webHostBuilder.ConfigureServices(services =>
            {
                services.Configure<ExcludeUrls>(configuration.GetSection(ExcludeUrls.SectionKey));
            }).
            ConfigureLogging(loggingBuilder =>
            {
                if (clearProviders)
                {
                    loggingBuilder.ClearProviders();
                }

                loggingBuilder.AddConsole();
            });
    }     
    
    /// <summary>
    /// Does the same as the IWebHostBuilder overload, but returns the builder for chaining.
    /// </summary>
    public static IHostBuilder AddScopedConsoleLogger(this IHostBuilder hostBuilder, IConfiguration configuration,
        bool clearProviders = false)
    {
        hostBuilder.ConfigureServices(services =>
            {
                services.Configure<ExcludeUrls>(configuration.GetSection(ExcludeUrls.SectionKey));
            })
            .ConfigureLogging(loggingBuilder =>
            {
                if (clearProviders)
                {
                    loggingBuilder.ClearProviders();
                }

                loggingBuilder.AddConsole();
            });

        return hostBuilder;
    }

    public static void UseScopedConsoleLogger(this IApplicationBuilder app)
    {
        // Only middleware added after this call is timed. httpContext.User holds an identity only
        // if authentication middleware ran earlier.
        app.UseMiddleware<ScopedConsoleLoggerMiddleware>();
    }
}

[Flags]
public enum ExcludeUrlsEnum
{
    None = 0,
    SignalR = 1,
    HealthChecks = 2,
    All = SignalR | HealthChecks
}

public class ExcludeUrls : IConfigurationModel
{
    /// <summary>
    /// If the section is missing, ExcludeUrl keeps its default None (0), and no path is skipped.
    /// </summary>
    public const string SectionKey = "ScopedConsoleLoggerExcludedUrls";
    public string SectionName => SectionKey;

    public ExcludeUrlsEnum ExcludeUrl { get; set; }
}
