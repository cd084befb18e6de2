/*
 * Gives tests ways to start the example host, build an ABP configuration context and observe what
 * the code under test does through log files, a capturing logger, the console and a local OTLP
 * endpoint. Because these touch process-wide state, the helpers that change it return disposables
 * that undo the change, and callers must dispose them when the test ends. OtlpReceiver gets its
 * port from FreePort and runs a background loop that queues every request until the receiver is
 * disposed.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oblalix.Example.Host;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Volo.Abp.Modularity;
using Xunit;

// The library works on process-wide state (Log.Logger, environment variables, activity listeners).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Oblalix.Shared.Hosting.AspNetCore.Tests;

internal static class TestSupport
{
    /// <summary>Starts the example host as its Program joins it; settings reach it as command-line arguments.</summary>
    public static WebApplicationFactory<ExampleHostModule> StartExample(
        Action<IServiceCollection>? configureServices = null, params (string Key, string Value)[] settings)
    {
        return new WebApplicationFactory<ExampleHostModule>().WithWebHostBuilder(builder =>
        {
            foreach (var (key, value) in settings)
            {
                // If a key is given twice, the later value wins.
                builder.UseSetting(key, value);
            }

            if (configureServices != null)
            {
                builder.ConfigureServices(configureServices);
            }
        });
    }

    /// <summary>A module's configuration context over the given settings, as ABP hands it to ConfigureServices.</summary>
    public static ServiceConfigurationContext Context(params (string Key, string? Value)[] settings)
    {
        var services = new ServiceCollection();
        // The in-memory source keeps null values, so a key can be present without a value.
        services.ReplaceConfiguration(new ConfigurationBuilder()
            .AddInMemoryCollection(settings.Select(s => new KeyValuePair<string, string?>(s.Key, s.Value)))
            .Build());
        return new ServiceConfigurationContext(services);
    }

    /// <summary>Flushes the global logger and reads what its file sinks wrote.</summary>
    public static string ReadLogs(string pattern)
    {
        // Closing the global logger makes the file sinks write out buffered events, and it resets
        // Log.Logger, so anything logged later in the test does not reach these files.
        Log.CloseAndFlush();
        // Logs is resolved against the current directory. Matching files are joined in the order
        // GetFiles returns them, with no separator.
        return string.Concat(Directory.GetFiles("Logs", pattern).Select(path =>
        {
            // FileShare.ReadWrite lets the file be opened while another writer still holds it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }));
    }

    public static T CallPrivate<T>(Type type, string method, params object?[] args)
    {
        // Only non-public static methods are found. If the name does not match, this throws a
        // NullReferenceException, and a result of another type fails the cast.
        return (T)type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port. It is released at Stop, so it is only likely, not
        // certain, to be free when the caller binds it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Sets environment variables for one test and clears them again.</summary>
    public static IDisposable Environment(params (string Name, string Value)[] variables)
    {
        foreach (var (name, value) in variables)
        {
            System.Environment.SetEnvironmentVariable(name, value);
        }

        return new Restore(() =>
        {
            foreach (var (name, _) in variables)
            {
                // Clearing sets each variable to null rather than back to its earlier value.
                System.Environment.SetEnvironmentVariable(name, null);
            }
        });
    }

    /// <summary>Redirects the console for one test.</summary>
    public static StringWriter CaptureConsole(out IDisposable restore)
    {
        var original = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        // Each capture restores the writer that was current when it began, so nested captures must
        // be disposed in reverse order.
        restore = new Restore(() => Console.SetOut(original));
        return writer;
    }

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}

/// <summary>Replaces the global logger with one that keeps the rendered messages.</summary>
internal sealed class CapturingSink : ILogEventSink
{
    private readonly ConcurrentQueue<string> _messages = new();

    /// <summary>
    /// Enumerating a ConcurrentQueue gives a snapshot, so messages logged during enumeration are
    /// not seen.
    /// </summary>
    public IEnumerable<string> Messages => _messages;

    public static CapturingSink Install()
    {
        var sink = new CapturingSink();
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();
        return sink;
    }

    public void Emit(LogEvent logEvent) => _messages.Enqueue(logEvent.RenderMessage());
}

/// <summary>A loopback HTTP listener that records the OTLP requests it receives and answers 200.</summary>
internal sealed class OtlpReceiver : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentQueue<(string Path, NameValueCollection Headers, byte[] Body)> _requests = new();

    public OtlpReceiver()
    {
        Url = $"http://127.0.0.1:{TestSupport.FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ReceiveAsync);
    }

    public string Url { get; }

    public (string Path, NameValueCollection Headers, byte[] Body) WaitFor(string path)
    {
        // The queue is polled every 50 ms for up to 20 seconds. The first request whose path
        // matches exactly is returned.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            var match = _requests.FirstOrDefault(r => r.Path == path);
            // A default tuple has a null Path, which marks no match.
            if (match.Path != null)
            {
                return match;
            }

            Thread.Sleep(50);
        }

        throw new TimeoutException($"No request to {path}; got: {string.Join(", ", _requests.Select(r => r.Path))}");
    }

    private async Task ReceiveAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            var body = new MemoryStream();
            // The whole body is read before the 200 reply is sent.
            await context.Request.InputStream.CopyToAsync(body);
            _requests.Enqueue((context.Request.Url!.AbsolutePath, context.Request.Headers, body.ToArray()));
            context.Response.StatusCode = 200;
            context.Response.Close();
        }
    }

    /// <summary>
    /// Closing makes the pending GetContextAsync fail while IsListening is false, which ends the
    /// receive loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}
