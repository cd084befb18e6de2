/*
 * Tests the shared host's logging and OpenTelemetry setup. They cover Serilog file, console and
 * OTLP log output, OTLP trace and metric export, and the None, unset and Console exporter modes.
 * They also cover span, SQL and metric filtering, samplers, export diagnostics, and private
 * helpers reached by reflection. Exporters point at a local OtlpReceiver or at in-memory lists.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using OpenTelemetry;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;
using Serilog;
using Xunit;

namespace Oblalix.Shared.Hosting.AspNetCore.Tests;

public class TelemetryTests
{
    private static readonly ActivitySource Probe = new("Probe");

    [Fact]
    public void Logging_writes_files_with_trace_id_and_sends_otlp_with_headers()
    {
        using var receiver = new OtlpReceiver();
        using var environment = TestSupport.Environment(
            ("OTEL_EXPORTER_OTLP_ENDPOINT", receiver.Url + "v1/logs"), ("OTEL_EXPORTER_OTLP_HEADERS", "x-tenant=t1"));
        var console = TestSupport.CaptureConsole(out var restoreConsole);
        var marker = Guid.NewGuid().ToString("N");

        SerilogConfigurationHelper.Configure("LoggingProbe");
        var activity = new Activity("probe").Start();
        Log.Warning("logging probe {Marker}", marker);
        // Information is below the configured minimum level, so this entry must be absent from the
        // file.
        Log.Information("below the floor {Marker}", marker);
        activity.Stop();
        var text = TestSupport.ReadLogs("logs*.txt");
        restoreConsole.Dispose();

        Assert.Contains($"WRN] [{activity.TraceId}] logging probe {marker}", text);
        Assert.DoesNotContain("below the floor " + marker, text);
        Assert.Contains($"\"Marker\":\"{marker}\"", TestSupport.ReadLogs("logs*.json"));
        Assert.Contains("logging probe " + marker, console.ToString());
        var request = receiver.WaitFor("/v1/logs");
        Assert.Equal("t1", request.Headers["x-tenant"]);
        Assert.Contains(marker, Encoding.UTF8.GetString(request.Body));
    }

    [Fact]
    public async Task Otlp_http_exports_traces_and_metrics_with_headers()
    {
        using var receiver = new OtlpReceiver();
        // The shared endpoint is the receiver's base URL; with http/protobuf, per-signal paths
        // such as v1/traces are appended, as the endpoint theory below shows.
        await using var host = TestSupport.StartExample(settings: new[]
        {
            ("OpenTelemetry:Endpoint", receiver.Url), ("OpenTelemetry:Protocol", "http/protobuf"),
            ("OpenTelemetry:Headers", "x-otlp-token=t1")
        });

        (await host.CreateClient().GetAsync("/api/v1/orders")).EnsureSuccessStatusCode();
        // Flushing both providers sends the batched data now, instead of waiting for the export
        // interval.
        host.Services.GetRequiredService<TracerProvider>().ForceFlush();
        host.Services.GetRequiredService<MeterProvider>().ForceFlush();

        var traces = receiver.WaitFor("/v1/traces");
        Assert.Equal("t1", traces.Headers["x-otlp-token"]);
        Assert.Contains("api/v{version:apiVersion}/orders", Encoding.UTF8.GetString(traces.Body));
        Assert.Equal("t1", receiver.WaitFor("/v1/metrics").Headers["x-otlp-token"]);
    }

    [Fact]
    public void None_registers_nothing_and_nothing_set_only_warns()
    {
        var log = CapturingSink.Install();
        var none = TestSupport.Context(("OpenTelemetry:Exporter", "None"));
        // Calling ConfigureServices directly on a bare context, without building a provider, is
        // enough to see what gets registered.
        new TelvofenSharedHostingAspNetCoreModule().ConfigureServices(none);
        Assert.Empty(log.Messages);

        var unset = TestSupport.Context();
        new TelvofenSharedHostingAspNetCoreModule().ConfigureServices(unset);
        // With no exporter setting, exactly one message is logged: the not-enabled warning.
        Assert.StartsWith("OpenTelemetry 未启用", Assert.Single(log.Messages));

        Assert.DoesNotContain(none.Services.Concat(unset.Services), d => d.ServiceType.FullName!.StartsWith("OpenTelemetry"));
    }

    [Fact]
    public async Task Console_exporter_prints_request_spans_but_not_health_checks()
    {
        var console = TestSupport.CaptureConsole(out var restoreConsole);
        using (restoreConsole)
        {
            await using var host = TestSupport.StartExample(settings: ("OpenTelemetry:Exporter", "Console"));
            var client = host.CreateClient();
            await client.GetAsync("/healthz");
            await client.GetAsync("/api/v1/orders");
            host.Services.GetRequiredService<TracerProvider>().ForceFlush();
        }

        Assert.Contains("Activity.DisplayName:        GET api/v{version:apiVersion}/orders", console.ToString());
        Assert.DoesNotContain("url.path: /healthz", console.ToString());
    }

    [Fact]
    public void Excluded_span_names_are_dropped_and_the_rest_kept()
    {
        // The rules are split on semicolons and trimmed. Probe.Poll removes Probe.Poll.Outbox, so
        // a name also matches by prefix. Probe.Ping removes probe.ping, so case is ignored.
        var spans = Record(StartProbes, null, ("OpenTelemetry:Exporter", "Console"), ("OpenTelemetry:ExcludeSpanNames", "Probe.Poll; Probe.Ping"));

        Assert.Equal(new[] { "Probe.Work" }, spans.Select(a => a.DisplayName));
    }

    [Fact]
    public void Always_off_sampler_drops_every_span()
    {
        using var environment = TestSupport.Environment(("OTEL_TRACES_SAMPLER", "always_off"));

        Assert.Empty(Record(StartProbes, null, ("OpenTelemetry:Exporter", "Console")));
    }

    [Fact]
    public void EfCore_sql_spans_are_recorded_except_event_box_polling()
    {
        // One open in-memory SQLite connection is shared, so the tables made by the first command
        // persist for the later ones.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();

        var spans = Record(provider =>
        {
            var db = provider.GetRequiredService<DbContext>().Database;
            db.ExecuteSqlRaw("CREATE TABLE Orders (Id INTEGER); CREATE TABLE EventOutbox (Id INTEGER)");
            db.ExecuteSqlRaw("SELECT Id FROM EventOutbox");
            db.ExecuteSqlRaw("SELECT Id FROM Orders");
        }, services => services.AddDbContext<DbContext>(o => o.UseSqlite(connection)), ("OpenTelemetry:Exporter", "Console"));

        // Either tag name may carry the SQL, so both are read.
        var statements = spans.Select(s => (string?)s.GetTagItem("db.query.text") ?? (string?)s.GetTagItem("db.statement")).ToList();
        Assert.Contains("SELECT Id FROM Orders", statements);
        // The EventOutbox select counts as event-box polling and gets no span.
        Assert.DoesNotContain("SELECT Id FROM EventOutbox", statements);
    }

    [Fact]
    public async Task Excluded_metrics_are_dropped_and_the_rest_limited_in_cardinality()
    {
        var metrics = new List<Metric>();
        await using var host = TestSupport.StartExample(
            s => s.ConfigureOpenTelemetryMeterProvider(b => b.AddInMemoryExporter(metrics)),
            ("OpenTelemetry:Exporter", "Console"), ("OpenTelemetry:ExcludeMetrics", "http.server.active_*"), ("OpenTelemetry:MetricCardinalityLimit", "2"));
        var client = host.CreateClient();
        foreach (var path in new[] { "/api/v1/orders", "/api/v1/orders/legacy", "/swagger/v1/swagger.json", "/missing" })
        {
            await client.GetAsync(path);
        }

        host.Services.GetRequiredService<MeterProvider>().ForceFlush();

        Assert.DoesNotContain(metrics, m => m.Name == "http.server.active_requests");
        var overflowed = false;
        // Takes the last exported batch for the duration metric and looks for the overflow tag on
        // any point; MetricPoint is a struct, hence ref readonly.
        foreach (ref readonly var point in metrics.Last(m => m.Name == "http.server.request.duration").GetMetricPoints())
        {
            foreach (var tag in point.Tags)
            {
                overflowed |= tag.Key == "otel.metric.overflow";
            }
        }

        Assert.True(overflowed);
    }

    [Fact]
    public void Unreachable_endpoint_warnings_reach_the_log()
    {
        var log = CapturingSink.Install();

        // Nothing listens on a free port, so the flush fails and the exporter's diagnostic must be
        // relayed to the log.
        Record(provider =>
            {
                StartProbes(provider);
                provider.GetRequiredService<TracerProvider>().ForceFlush();
            }, null,
            ("OpenTelemetry:Endpoint", $"http://127.0.0.1:{TestSupport.FreePort()}"), ("OpenTelemetry:Protocol", "http/protobuf"));

        Assert.Contains(log.Messages, m => m.StartsWith("[OTLP 导出诊断]"));
    }

    /// <summary>
    /// Preference runs: configured signal endpoint, then environment signal endpoint, then a shared
    /// endpoint from config, else from the environment. For HTTP, v1/traces is appended without
    /// doubling the slash, and a base already ending in that path is left alone. gRPC keeps the
    /// base unchanged, and a blank shared value with nothing else gives null.
    /// </summary>
    [Theory]
    [InlineData("http://c/traces", null, "http://base", null, true, "http://c/traces")]
    [InlineData(null, "http://env/traces", "http://base", null, true, "http://env/traces")]
    [InlineData(null, null, "http://base/", "http://env", true, "http://base/v1/traces")]
    [InlineData(null, null, null, "http://env/v1/traces", true, "http://env/v1/traces")]
    [InlineData(null, null, "http://base:4317", null, false, "http://base:4317")]
    [InlineData(null, null, " ", null, true, null)]
    public void Signal_endpoint_prefers_its_own_then_the_shared_one_with_path(
        string? configSignal, string? envSignal, string? configShared, string? envShared, bool http, string? expected)
    {
        Assert.Equal(expected, TestSupport.CallPrivate<string?>(typeof(OpenTelemetryConfigurationHelper), "ResolveSignalEndpoint",
            configSignal, envSignal, configShared, envShared, http, "v1/traces"));
    }

    /// <summary>
    /// Parsed with the invariant culture and capped at 1; a missing value gives 1, and a comma
    /// decimal fails to parse, which also gives 1.
    /// </summary>
    [Theory]
    [InlineData(null, 1.0)]
    [InlineData("0.25", 0.25)]
    [InlineData("1.5", 1.0)]
    [InlineData("0,25", 1.0)]
    public void Trace_ratio_is_parsed_invariantly_and_clamped(string? raw, double expected)
    {
        Assert.Equal(expected, TestSupport.CallPrivate<double>(typeof(OpenTelemetryConfigurationHelper), "ParseRatio", raw));
    }

    /// <summary>
    /// Rules split on semicolons. A name matches a rule exactly, ignoring case, or by prefix when
    /// the rule ends with a star. http.client does not match a longer name, and a null name is not
    /// excluded even by a bare star.
    /// </summary>
    [Theory]
    [InlineData("http.server.request.duration", "http.server.*", true)]
    [InlineData("HTTP.Client.Open_Connections", "http.client.open_connections", true)]
    [InlineData("http.client.request.duration", "http.server.*;http.client", false)]
    [InlineData("kestrel.connections", "*", true)]
    [InlineData(null, "*", false)]
    public void Excluded_metric_rules_match_exact_names_and_star_prefixes(string? name, string rules, bool excluded)
    {
        var split = TestSupport.CallPrivate<string[]>(typeof(OpenTelemetryConfigurationHelper), "SplitAndTrim", rules);
        Assert.Equal(excluded, TestSupport.CallPrivate<bool>(typeof(OpenTelemetryConfigurationHelper), "IsExcludedMetric", name, split));
    }

    /// <summary>
    /// Polling means SQL that starts, after leading spaces and in any case, with SELECT and reads
    /// an event outbox or inbox table, quoted or not; deletes, CTEs and empty text do not count.
    /// </summary>
    [Theory]
    [InlineData("  select * from \"AbpEventOutbox\"", true)]
    [InlineData("SELECT * FROM EventInbox", true)]
    [InlineData("SELECT * FROM Orders", false)]
    [InlineData("DELETE FROM EventOutbox", false)]
    [InlineData("WITH x AS (SELECT 1) SELECT * FROM EventOutbox", false)]
    [InlineData("", false)]
    public void Event_box_polling_is_a_select_on_an_event_box_table(string sql, bool polling)
    {
        using var command = new SqliteCommand(sql);
        Assert.Equal(polling, TestSupport.CallPrivate<bool>(typeof(OpenTelemetryConfigurationHelper), "IsEventBoxPollingSql", command));
    }

    [Fact]
    public void Otlp_headers_split_at_the_first_equals_and_skip_bad_pairs()
    {
        // Pairs split on commas and at the first equals sign, then trimmed. Entries without a key
        // or without an equals sign are skipped, empty entries are ignored, and a repeated key
        // keeps its last value.
        var headers = TestSupport.CallPrivate<IDictionary<string, string>>(typeof(SerilogConfigurationHelper), "ParseOtlpHeaders",
            " a = 1 ,bad,=x,auth=k=v,a=2,");

        Assert.Equal(new Dictionary<string, string> { ["a"] = "2", ["auth"] = "k=v" }, headers);
    }

    /// <summary>Spans recorded under the module's tracing setup (with the Probe source added) while run works in the container.</summary>
    private static List<Activity> Record(
        Action<IServiceProvider> run, Action<IServiceCollection>? addServices, params (string Key, string? Value)[] settings)
    {
        var spans = new List<Activity>();
        var context = TestSupport.Context(settings);
        // The module's own ConfigureServices runs first, so the Probe source and the in-memory
        // exporter are added on top of its tracer setup.
        new TelvofenSharedHostingAspNetCoreModule().ConfigureServices(context);
        context.Services.ConfigureOpenTelemetryTracerProvider(b => b.AddSource(Probe.Name).AddInMemoryExporter(spans));
        addServices?.Invoke(context.Services);
        using (var provider = context.Services.BuildServiceProvider())
        {
            // Resolving the tracer provider starts its listener; without that, the probe
            // activities would have no listener and StartActivity would return null.
            provider.GetRequiredService<TracerProvider>();
            run(provider);
        }

        return spans;
    }

    private static void StartProbes(IServiceProvider provider)
    {
        foreach (var name in new[] { "Probe.Poll.Outbox", "probe.ping", "Probe.Work" })
        {
            Probe.StartActivity(name)?.Stop();
        }
    }
}
