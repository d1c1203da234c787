/*
 * Records every log call in memory for tests, each with the text of the scopes open at that
 * moment. Every logger it creates reads and pushes scopes through the provider's one scope
 * provider, which the logging framework can replace through SetScopeProvider. Scopes begun through
 * one logger therefore show up in entries written by any other. Middleware and StatusLine narrow
 * the queue to the middleware's entries for assertions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace ScopedConsoleLoggerTests;

public record LogEntry(string Category, LogLevel Level, string Message, Exception Exception, IReadOnlyList<string> Scopes);

/// <summary>
/// Keeps every log entry with the scopes that were open when it was written.
/// </summary>
public sealed class CapturingLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    /// <summary>
    /// Used only until SetScopeProvider swaps in the host's shared provider.
    /// </summary>
    private IExternalScopeProvider _scopes = new LoggerExternalScopeProvider();

    /// <summary>
    /// A concurrent queue, since the test server may log from threads other than the test's.
    /// </summary>
    public ConcurrentQueue<LogEntry> Entries { get; } = new();

    /// <summary>
    /// The entries written by either version's middleware.
    /// </summary>
    public List<LogEntry> Middleware =>
        Entries.Where(e => e.Category.EndsWith(".ScopedConsoleLoggerMiddleware")).ToList();

    /// <summary>
    /// The middleware's one "... responded {StatusCode} ..." entry.
    /// </summary>
    public LogEntry StatusLine => Middleware.Single(e => e.Message.Contains(" responded "));

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void SetScopeProvider(IExternalScopeProvider scopeProvider) => _scopes = scopeProvider;

    public void Dispose()
    {
    }

    private sealed class Logger(CapturingLoggerProvider provider, string category) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) => provider._scopes.Push(state);

        /// <summary>
        /// Every level is captured, so no entry is filtered out before the assertions see it.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            var scopes = new List<string>();
            // The tests read the last scopes as the innermost ones, so they rely on the order in
            // which the scope provider reports them.
            provider._scopes.ForEachScope((scope, list) => list.Add(scope?.ToString()), scopes);
            // The formatter renders the final message text before the entry is queued.
            provider.Entries.Enqueue(new LogEntry(category, logLevel, formatter(state, exception), exception, scopes));
        }
    }
}
