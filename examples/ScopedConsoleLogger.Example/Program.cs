/*
 * Starts a minimal web app that registers the scoped console logger with other providers cleared,
 * adds its middleware, then maps endpoints returning text, a chosen status or an exception.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Sellerix.ScopedConsoleLogger;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.AddScopedConsoleLogger(builder.Configuration, clearProviders: true);

var app = builder.Build();
app.UseScopedConsoleLogger();

app.MapGet("/", () => "Hello");
app.MapGet("/status/{code:int}", (int code) => Results.StatusCode(code));
// The explicit string return type lets a lambda that only throws be mapped as an endpoint.
app.MapGet("/throw", string () => throw new InvalidOperationException("Thrown by /throw"));
app.MapGet("/health", () => "Healthy");

app.Run();
