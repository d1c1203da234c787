using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ScopedConsoleLogger
{
    /// <summary>
    /// ScopedConsoleLoggerStartup Providers
    /// </summary>
    public static class ScopedConsoleLoggerStartup
    {
        /// <summary>
        /// Adding Middleware on WebHostBuider for Console Logger
        /// </summary>
        /// <param name="webHostBuilder">WebHostBuilder</param>
        /// <param name="clearProviders">Clear all default Providers</param>
        public static void AddScopedConsoleLogger(this IWebHostBuilder webHostBuilder, bool clearProviders = false) {
            // Only logging is configured here; the middleware itself must still be added with
            // UseScopedConsoleLogger.
            webHostBuilder.ConfigureLogging((loggingBuilder) => {
                if (clearProviders) { 
                    // Clearing runs before AddConsole, so with clearProviders true the console is
                    // the only provider left.
                    loggingBuilder.ClearProviders();
                }

                loggingBuilder.AddConsole();
            });
        }

        /// <summary>
        /// Adding Middleware to HostBuider for Scoped Console Logger
        /// </summary>
        /// <param name="hostBuilder">HostBuilder</param>
        /// <param name="clearProviders">Clear all default Providers</param>
        public static IHostBuilder AddScopedConsoleLogger(this IHostBuilder hostBuilder, bool clearProviders = false) {
            // Same configuration as the web host overload, but returns the builder so calls can be
            // chained.
            hostBuilder.ConfigureLogging((loggingBuilder) => {
                if (clearProviders)
                {
                    loggingBuilder.ClearProviders();
                }

                loggingBuilder.AddConsole();
            });

            return hostBuilder;
        }

        /// <summary>
        /// Scoped Console Logger Middleware Extension
        /// </summary>
        /// <param name="app">IApplicationBuilder</param>
        public static void UseScopedConsoleLogger(this IApplicationBuilder app) {
            // Requests are timed and logged only for middleware registered after this call, so
            // place it early in the pipeline to cover the rest.
            app.UseMiddleware<ScopedConsoleLoggerMiddleware>();
        }
    }
}
