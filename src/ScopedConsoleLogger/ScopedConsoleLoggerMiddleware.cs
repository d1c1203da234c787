/*
 * Times each HTTP request and writes one information entry per request with its protocol, method,
 * path, status code and elapsed milliseconds. Every entry for the request is logged inside a scope
 * that carries a user id taken from the NameIdentifier claim of the JWT in the Authorization
 * header. For status 500 or higher, the request headers and host are also logged. Exceptions from
 * later middleware are logged as errors with status 500 and then rethrown.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace ScopedConsoleLogger
{
    /// <summary>
    /// Middleware for System Scoped Request Handler
    /// </summary>
    internal class ScopedConsoleLoggerMiddleware
    {
        /// <summary>
        /// Message Template for Logger Message
        /// </summary>
        private const string MessageTemplate = "{RequestProtocol} {RequestMethod} {RequestPath} responded {StatusCode} in Elapsed:{Elapsed:0.0000} ms";

        /// <summary>
        /// User Id Information 
        /// </summary>
        private const string UserTemplate = "userId:{UserId}";

        /// <summary>
        /// Path Information 
        /// </summary>
        private const string PathTemplate = "path:{RequestPath}";

        /// <summary>
        /// User HttpContext Headers Information
        /// </summary>
        private const string RequestHeadersTemplate = "{RequestHeaders}";

        /// <summary>
        /// User HttpContext Host Information
        /// </summary>
        private const string RequestHostTemplate = "{RequestHost}";

        /// <summary>
        /// Logger Instance
        /// </summary>
        private static ILogger<ScopedConsoleLoggerMiddleware> _logger;

        /// <summary>
        /// RequestDelegate from previous middleware
        /// </summary>
        private readonly RequestDelegate _next;

        /// <summary>
        /// Stopwatch instance for calculating Elapsed Time for request
        /// </summary>
        private readonly Stopwatch _stopwatch;

        /// <summary>
        /// Initialize a new instance of Scoped Console Logger Middleware
        /// </summary>
        /// <param name="next">Delegate for next middleware</param>
        /// <param name="logger">Logger instance</param>
        public ScopedConsoleLoggerMiddleware(RequestDelegate next, ILogger<ScopedConsoleLoggerMiddleware> logger)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _logger = logger;
            _stopwatch = new Stopwatch();
        }

        /// <summary>
        /// Invoke default
        /// </summary>
        public async Task Invoke(HttpContext httpContext) {
            if (httpContext == null)
            {
                throw new ArgumentNullException(nameof(httpContext));
            }

            // Each call starts its own stopwatch, and every elapsed value logged below comes from
            // it.
            var stopwatch = Stopwatch.StartNew();

            // If the Authorization header is present, it is parsed for a user id; if it is absent,
            // the scope value is "Non-Authorized".
            try {
                // Find Authorization value request headers
                var userId = httpContext.Request.Headers.TryGetValue("Authorization", out var authorization) ? GetUserIdFromJwtToken(authorization) : "Non-Authorized";

                // The scope adds the userId to every entry logged while it is open, including
                // entries written by downstream middleware during the await of _next.
                using (_logger.BeginScope(UserTemplate, userId)) {
                    _stopwatch.Restart();

                    await _next(httpContext);

                    stopwatch.Stop();

                    // The null-conditional makes statusCode nullable; a null value compares false
                    // against 500, so it falls through to the plain summary.
                    var statusCode = httpContext.Response?.StatusCode;

                    // A status such as 503 takes this branch, logs the headers and then the
                    // summary, and returns early so the summary at the end is not written twice.
                    if (statusCode >= 500)
                    {
                        // Authorization and Cookie are dropped using a case-insensitive
                        // comparison; the remaining headers are logged as a key-to-value
                        // dictionary.
                        var headers = httpContext.Request.Headers
                            .Where(h => !string.Equals(h.Key, "Authorization", StringComparison.OrdinalIgnoreCase) && !string.Equals(h.Key, "Cookie", StringComparison.OrdinalIgnoreCase))
                            .ToDictionary(h => h.Key, h => h.Value);

                        using (_logger.BeginScope(RequestHostTemplate, httpContext.Request.Host))
                        {
                            _logger.LogInformation(RequestHeadersTemplate, headers);
                            _logger.LogInformation(MessageTemplate, httpContext.Request.Protocol, httpContext.Request.Method, httpContext.Request.Path, statusCode, stopwatch.Elapsed.TotalMilliseconds);

                            return;
                        }
                    }

                    _logger.LogInformation(MessageTemplate, httpContext.Request.Protocol, httpContext.Request.Method, httpContext.Request.Path, statusCode, stopwatch.Elapsed.TotalMilliseconds);                    
                }
            } catch (Exception ex) {
                // Any exception from the rest of the pipeline lands here, and the status is always
                // logged as 500, whatever the response held.
                stopwatch.Stop();

                _logger.LogError(ex, MessageTemplate, httpContext.Request.Protocol, httpContext.Request.Method, httpContext.Request.Path, 500, stopwatch.Elapsed.TotalMilliseconds);

                throw; // Don't swallow original exception
            }
        }

        /// <summary>
        /// Gets User Id from HttpRequest
        /// </summary>
        private string GetUserIdFromJwtToken(string tokenValue) {
            // For "Bearer abc" the last space-separated part is "abc"; a value with no space is
            // used whole; for "Bearer " the part is empty, which returns "Empty-Authorization".
            var tokenString = tokenValue.Split(' ').LastOrDefault();

            if (!string.IsNullOrWhiteSpace(tokenString))
            {
                try
                {
                    // ReadJwtToken throws on a malformed token; the catch logs the error, and the
                    // method returns "Unable-Read-JWT".
                    var jwt = new JwtSecurityTokenHandler().ReadJwtToken(tokenString);

                    // A well-formed token without a NameIdentifier claim yields "Empty-User".
                    return jwt.Claims.FirstOrDefault(x => x.Type == ClaimTypes.NameIdentifier)?.Value ?? "Empty-User";
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to read JWT token");
                }

                return "Unable-Read-JWT";
            }
            else
            {
                return "Empty-Authorization";
            }
        }
    }
}
