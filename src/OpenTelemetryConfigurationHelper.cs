/*
 * Reads OpenTelemetry settings from configuration, with OTEL_* environment variables filling gaps,
 * and chooses OTLP, console or no export before registering tracing and metrics under one service
 * resource. Configure first computes every setting into locals. The local functions passed to
 * AddOpenTelemetry capture those locals and run later, when the SDK builds its providers.
 * Span-name exclusion wraps the chosen sampler, metric exclusion and cardinality limits become
 * views, and the ASP.NET Core and EF Core filters drop health-check requests and event-box polling
 * queries. All status lines go through the static Serilog Log, so they appear only once Log.Logger
 * has been set.
 */
using System;
using System.Data;
using System.Diagnostics.Metrics;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OpenTelemetry;
using OpenTelemetry.Instrumentation.AspNetCore;
using OpenTelemetry.Exporter;
using OpenTelemetry.Instrumentation.EntityFrameworkCore;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using Serilog;
using Volo.Abp.Modularity;

namespace Oblalix.Shared.Hosting.AspNetCore;

/// <summary>
/// 各宿主模块共用的 OpenTelemetry 链路追踪与指标配置助手：调用 `OpenTelemetryConfigurationHelper.Configure(context)`
/// 即可按配置与环境变量装配资源、采样器、埋点和导出器。
/// <para>
/// 配置项一览：
/// - OpenTelemetry:Exporter：设为 None 时完全跳过；设为 Console 且未配置任何 OTLP 端点时使用控制台导出。
/// - OpenTelemetry:Endpoint 或 OTEL_EXPORTER_OTLP_ENDPOINT：OTLP 统一端点，配置后启用 OTLP 导出。
/// - OpenTelemetry:TracesEndpoint/OpenTelemetry:MetricsEndpoint 或 OTEL_EXPORTER_OTLP_TRACES_ENDPOINT/OTEL_EXPORTER_OTLP_METRICS_ENDPOINT：
///   按信号类型分别配置端点，未配置的信号回退到统一端点。
/// - OpenTelemetry:Protocol 或 OTEL_EXPORTER_OTLP_PROTOCOL：OTLP 协议，grpc（默认）或 http/protobuf；http/protobuf 时统一端点会自动补 v1/traces | v1/metrics。
/// - OpenTelemetry:Headers：传给 OTLP 的请求头，追踪与指标共用。
/// - OpenTelemetry:ServiceName：service.name，未配置时依次使用 App:ServiceName、入口程序集名。
/// - OpenTelemetry:TraceRatio 或 OTEL_TRACES_SAMPLER_ARG：采样比例（0～1），默认全量。
/// - OTEL_TRACES_SAMPLER：always_on / always_off，其他取值使用父基 + 比例采样。
/// - OpenTelemetry:FilterHealthChecks：是否丢弃 /health 开头的请求，默认 true。
/// - OpenTelemetry:ExcludeSpanNames：逗号或分号分隔的 Span 名称前缀列表，匹配前缀的 Span 一律丢弃。
/// - OpenTelemetry:ExcludeMetrics：逗号或分号分隔的指标名，支持 * 后缀前缀匹配，匹配的指标不导出。
/// - OpenTelemetry:MetricCardinalityLimit：单个指标的时间序列数上限，不配置时使用 SDK 默认值。
/// - OpenTelemetry:InstrumentEfCore：是否产出 EF Core 的 SQL Span，默认 true。
/// - OpenTelemetry:FilterEventBoxPollingSql：是否过滤事件箱轮询 SQL，识别依据见 <see cref="IsEventBoxPollingSql" />，默认 true。
/// - OpenTelemetry:InstrumentSignalR / OpenTelemetry:InstrumentRazorComponents：分别控制 SignalR / Blazor 组件埋点，默认 true。
/// </para>
/// </summary>
public static class OpenTelemetryConfigurationHelper
{
    /// <summary>进程内只创建一次的 OTLP 导出诊断监听。</summary>
    private static OtlpDiagnosticsListener? otlpDiagnosticsListener;

    /// <summary>
    /// Guards the lazy creation of the listener, so concurrent Configure calls still create a
    /// single instance.
    /// </summary>
    private static readonly object DiagnosticsSyncRoot = new object();

    /// <summary>监听 OpenTelemetry 导出器向 EventSource 发出的警告（通常是 OTLP 端点不可达等导出问题），写入日志，避免"端点配错 → 指标/追踪都静默丢了"的死角。</summary>
    private sealed class OtlpDiagnosticsListener : EventListener
    {
        /// <summary>订阅来自 OpenTelemetry 导出器的诊断 EventSource（名称形如 "OpenTelemetry-Exporter-OpenTelemetryProtocol"）。</summary>
        private const string EventSourcePrefix = "OpenTelemetry-Exporter";

        /// <summary>
        /// Runs for every EventSource in the process, including sources that existed before this
        /// listener was built. Only names starting with the prefix are enabled (ordinal,
        /// case-sensitive), at Warning and more severe levels, with all keywords.
        /// </summary>
        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            if (eventSource.Name.StartsWith(EventSourcePrefix, StringComparison.Ordinal))
            {
                EnableEvents(eventSource, EventLevel.Warning, EventKeywords.All);
            }
        }

        /// <summary>
        /// The event Message is a composite-format template and the Payload holds its arguments.
        /// For example, a template "Export failed: {0}" with payload ["timeout"] is logged as
        /// "Export failed: timeout".
        /// </summary>
        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            var message = eventData.Message;
            var payload = eventData.Payload;
            if (message != null && payload != null && payload.Count > 0)
            {
                try
                {
                    // If the template refers to more arguments than the payload holds,
                    // FormatException is swallowed and the raw template is logged unchanged.
                    message = string.Format(CultureInfo.InvariantCulture, message, payload.ToArray());
                }
                catch (FormatException)
                {
                }
            }

            // EventName can be null here; only the message gets a placeholder text.
            Log.Warning("[OTLP 导出诊断] {EventName}：{Message}", eventData.EventName, message ?? "（无消息）");
        }
    }

    /// <summary>
    /// 与 <see cref="SerilogConfigurationHelper.Configure" /> 同一风格的一站式入口：读配置 + 配 exporter + 协议 + trace/metric + instrumentation。
    /// </summary>
    public static void Configure(ServiceConfigurationContext context)
    {
        var config = context.Services.GetConfiguration();
        // An Exporter value of "None", in any case, returns before anything is registered, even
        // when endpoints are configured.
        var exporter = config["OpenTelemetry:Exporter"];
        if (string.Equals(exporter, "None", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var endpoint = config["OpenTelemetry:Endpoint"];
        var endpointFromEnv = Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_ENDPOINT");
        var tracesEndpoint = config["OpenTelemetry:TracesEndpoint"];
        var metricsEndpoint = config["OpenTelemetry:MetricsEndpoint"];
        var tracesEndpointFromEnv = Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_TRACES_ENDPOINT");
        var metricsEndpointFromEnv = Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_METRICS_ENDPOINT");
        // Any one of the six endpoint sources being non-blank turns OTLP on, and then the Exporter
        // value is ignored. For example, Exporter=Console plus OTEL_EXPORTER_OTLP_ENDPOINT still
        // exports over OTLP.
        var useOtlp = !string.IsNullOrWhiteSpace(endpoint) || !string.IsNullOrWhiteSpace(endpointFromEnv) ||
                      !string.IsNullOrWhiteSpace(tracesEndpoint) || !string.IsNullOrWhiteSpace(metricsEndpoint) ||
                      !string.IsNullOrWhiteSpace(tracesEndpointFromEnv) || !string.IsNullOrWhiteSpace(metricsEndpointFromEnv);

        // 有 endpoint 走 OTLP，没有时仅在 Exporter=Console 时走 Console
        var useConsole = !useOtlp && string.Equals(exporter, "Console", StringComparison.OrdinalIgnoreCase);

        // With no endpoint and no Console exporter, AddOpenTelemetry is never called, so no
        // instrumentation is registered at all.
        if (!useOtlp && !useConsole)
        {
            Log.Warning("OpenTelemetry 未启用：既没配 endpoint（OpenTelemetry:Endpoint 或 OTEL_EXPORTER_OTLP_ENDPOINT），也没开 Exporter=Console —— 不会产生任何链路数据。");
            return;
        }

        var serviceName = config["OpenTelemetry:ServiceName"];
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            serviceName = config["App:ServiceName"];
        }

        if (string.IsNullOrWhiteSpace(serviceName))
        {
            // GetEntryAssembly can return null (for example under some test hosts), which leads to
            // the literal fallback name.
            serviceName = Assembly.GetEntryAssembly()?.GetName().Name ?? "unknown-service";
        }

        var headers = config["OpenTelemetry:Headers"];
        // 采样比例：优先用 OpenTelemetry:TraceRatio，其次官方标准 OTEL_TRACES_SAMPLER_ARG
        var ratio = ParseRatio(config["OpenTelemetry:TraceRatio"] ?? Environment.GetEnvironmentVariable("OTEL_TRACES_SAMPLER_ARG"));
        // 采样器类型（官方标准 OTEL_TRACES_SAMPLER）：默认父基采样，也可“always_on”/“always_off”
        var samplerSetting = Environment.GetEnvironmentVariable("OTEL_TRACES_SAMPLER");
        // A configured Protocol overrides the environment variable. Any value starting with "http"
        // selects HttpProtobuf, while "grpc", an empty value or any other value leaves the SDK's
        // default protocol.
        var protocol = config["OpenTelemetry:Protocol"] ?? Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_PROTOCOL");
        var useHttpProtobuf = !string.IsNullOrWhiteSpace(protocol) && protocol.StartsWith("http", StringComparison.OrdinalIgnoreCase);
        // This flag and the four below it use the same rule: only the text "false"
        // (case-insensitive) disables the feature, and a missing, empty or misspelled value keeps
        // it on.
        var filterHealthChecks = !string.Equals(config["OpenTelemetry:FilterHealthChecks"], "false", StringComparison.OrdinalIgnoreCase);
        var excludedSpanNamePrefixes = SplitAndTrim(config["OpenTelemetry:ExcludeSpanNames"]);
        var excludedMetrics = SplitAndTrim(config["OpenTelemetry:ExcludeMetrics"]);
        // Zero means no cardinality view is added. Only positive integers are accepted, so "0",
        // "-5" or "abc" produce a warning and leave the value at 0.
        var metricCardinalityLimit = 0;
        var metricCardinalityLimitRaw = config["OpenTelemetry:MetricCardinalityLimit"];
        if (!string.IsNullOrWhiteSpace(metricCardinalityLimitRaw))
        {
            if (int.TryParse(metricCardinalityLimitRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed > 0)
            {
                metricCardinalityLimit = parsed;
            }
            else
            {
                Log.Warning("OpenTelemetry:MetricCardinalityLimit 值非法（{Value}），已忽略，保持 SDK 默认 2000。期望正整数。", metricCardinalityLimitRaw);
            }
        }

        var instrumentEfCore = !string.Equals(config["OpenTelemetry:InstrumentEfCore"], "false", StringComparison.OrdinalIgnoreCase);
        var filterEventBoxPollingSql = !string.Equals(config["OpenTelemetry:FilterEventBoxPollingSql"], "false", StringComparison.OrdinalIgnoreCase);
        var instrumentSignalR = !string.Equals(config["OpenTelemetry:InstrumentSignalR"], "false", StringComparison.OrdinalIgnoreCase);
        var instrumentRazorComponents = !string.Equals(config["OpenTelemetry:InstrumentRazorComponents"], "false", StringComparison.OrdinalIgnoreCase);

        var tracesEndpointEffective = ResolveSignalEndpoint(
            tracesEndpoint,
            tracesEndpointFromEnv,
            endpoint,
            endpointFromEnv,
            useHttpProtobuf,
            "v1/traces");

        var metricsEndpointEffective = ResolveSignalEndpoint(
            metricsEndpoint,
            metricsEndpointFromEnv,
            endpoint,
            endpointFromEnv,
            useHttpProtobuf,
            "v1/metrics");

        var tracesCompression = ResolveCompression("OTEL_EXPORTER_OTLP_TRACES_COMPRESSION");
        var metricsCompression = ResolveCompression("OTEL_EXPORTER_OTLP_METRICS_COMPRESSION");

        static string ResolveCompression(string signalSpecificVariable)
        {
            // OTel 规范：OTEL_EXPORTER_OTLP_<SIGNAL>_COMPRESSION（信号专属）优先于 OTEL_EXPORTER_OTLP_COMPRESSION（全信号通用）
            return Environment.GetEnvironmentVariable(signalSpecificVariable)
                   ?? Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_COMPRESSION")
                   ?? "none";
        }

        // Both delegates are null exactly when OTLP is off. They are built here so the provider
        // builders below only need to check them.
        var configureOtlpTraces = ConfigureOtlpTraces(tracesEndpointEffective);
        var configureOtlpMetrics = ConfigureOtlpMetrics(metricsEndpointEffective);

        // 生效后记一条 Warning 级自检日志，确保在默认日志级别下也能看到
        Log.Warning(
            "OpenTelemetry 自检：exporter={Exporter}，protocol={Protocol}，压缩={Compression}，采样={Ratio}（sampler={Sampler}），过滤健康检查={FilterHealthChecks}，EF Core 埋点={InstrumentEfCore}，过滤 Outbox 轮询 SQL={FilterEventBoxPollingSql}，SignalR 埋点={InstrumentSignalR}，Blazor 组件埋点={InstrumentRazorComponents}",
            useOtlp ? "Otlp" : "Console",
            useHttpProtobuf ? "http/protobuf" : "grpc",
            "traces:" + tracesCompression + ",metrics:" + metricsCompression,
            ratio,
            samplerSetting ?? "parentbased_traceidratio",
            filterHealthChecks,
            instrumentEfCore,
            filterEventBoxPollingSql,
            instrumentSignalR,
            instrumentRazorComponents);

        if (excludedSpanNamePrefixes.Length > 0)
        {
            Log.Warning("OpenTelemetry 已过滤 Span 前缀：{Prefixes}", string.Join(" | ", excludedSpanNamePrefixes));
        }

        if (excludedMetrics.Length > 0)
        {
            Log.Warning("OpenTelemetry 已排除指标：{Names}", string.Join(" | ", excludedMetrics));
        }

        if (metricCardinalityLimit > 0)
        {
            Log.Warning("OpenTelemetry 指标基数上限：{Limit}（单个指标超过此数量的维度组合会被折叠为 otel.metric.overflow）",
                metricCardinalityLimit);
        }

        if (useOtlp)
        {
            Log.Warning("OpenTelemetry 信号端点：traces={TracesEndpoint}，metrics={MetricsEndpoint}",
                tracesEndpointEffective ?? "-", metricsEndpointEffective ?? "-");
            // The listener is created only on the OTLP path, and at most once per process.
            EnsureOtlpDiagnosticsListener();
        }

        // The three callbacks read locals captured above. None of those locals change after this
        // point, so the values logged in the self-check are the ones the providers use.
        context.Services.AddOpenTelemetry()
            .ConfigureResource(BuildResource)
            .WithTracing(BuildTraceOptions)
            .WithMetrics(BuildMetricOptions);

        // The endpoint parameter shadows the outer endpoint local, so the exporter receives the
        // resolved per-signal value, not the raw shared setting.
        Action<OtlpExporterOptions>? ConfigureOtlpTraces(string? endpoint) =>
            !useOtlp ? null : options =>
            {
                if (useHttpProtobuf)
                {
                    options.Protocol = OtlpExportProtocol.HttpProtobuf;
                }

                // A blank endpoint leaves the SDK's own endpoint handling in place. A malformed
                // value makes new Uri throw UriFormatException when the options are applied.
                if (!string.IsNullOrWhiteSpace(endpoint))
                {
                    // 始终用调用方显式传入的 endpoint，而不靠 SDK 内部再读一遍环境变量
                    options.Endpoint = new Uri(endpoint);
                }

                // The raw header string is passed through unchanged and shared by both signals.
                if (!string.IsNullOrWhiteSpace(headers))
                {
                    options.Headers = headers;
                }
            };

        // Mirrors ConfigureOtlpTraces for the metrics exporter. A change to one usually needs the
        // same change in the other.
        Action<OtlpExporterOptions>? ConfigureOtlpMetrics(string? endpoint) =>
            !useOtlp ? null : options =>
            {
                if (useHttpProtobuf)
                {
                    options.Protocol = OtlpExportProtocol.HttpProtobuf;
                }

                if (!string.IsNullOrWhiteSpace(endpoint))
                {
                    options.Endpoint = new Uri(endpoint); // 同上，不靠 SDK 再读一遍
                }

                if (!string.IsNullOrWhiteSpace(headers))
                {
                    options.Headers = headers;
                }
            };

        void BuildResource(ResourceBuilder resource)
        {
            resource.AddService(serviceName);
        }

        void BuildTraceOptions(TracerProviderBuilder tracing)
        {
            // ResolveSampler wraps the base sampler with span-name exclusion when prefixes are
            // set, so excluded spans are dropped even under always_on.
            tracing.SetSampler(ResolveSampler(samplerSetting, ratio, excludedSpanNamePrefixes))
                .AddAspNetCoreInstrumentation(ConfigureAspNetCoreInstrumentation);

            if (instrumentEfCore)
            {
                tracing.AddEntityFrameworkCoreInstrumentation(ConfigureEfCoreInstrumentation);
            }

            // configureOtlpTraces is non-null whenever useOtlp is true, so OTLP wins and the
            // console exporter is used only as the alternative.
            if (useOtlp && configureOtlpTraces != null)
            {
                tracing.AddOtlpExporter(configureOtlpTraces);
            }
            else if (useConsole)
            {
                tracing.AddConsoleExporter();
            }
        }

        void BuildMetricOptions(MeterProviderBuilder metrics)
        {
            // 订阅 ASP.NET Core 与 HttpClient 内置指标
            metrics.AddAspNetCoreInstrumentation();
            metrics.AddHttpClientInstrumentation();

            // ExcludeMetrics 命中的指标直接丢弃
            if (excludedMetrics.Length > 0)
            {
                // A view returning null does not match the instrument. Returning Drop stops every
                // measurement of an excluded instrument from being exported.
                metrics.AddView(instrument =>
                    IsExcludedMetric(instrument.Name, excludedMetrics)
                        ? MetricStreamConfiguration.Drop
                        : null);
            }

            // 其余指标套用基数上限
            if (metricCardinalityLimit > 0)
            {
                // Example: a limit of 500 gives each non-excluded instrument CardinalityLimit 500.
                metrics.AddView(CreateCardinalityLimitView);
            }

            if (useOtlp && configureOtlpMetrics != null)
            {
                metrics.AddOtlpExporter(configureOtlpMetrics);
            }
            else if (useConsole)
            {
                metrics.AddConsoleExporter();
            }
        }

        void ConfigureAspNetCoreInstrumentation(AspNetCoreTraceInstrumentationOptions options)
        {
            if (filterHealthChecks)
            {
                // The lambda parameter context here is the HttpContext and shadows the outer
                // ServiceConfigurationContext. Returning false means no activity is recorded for
                // the request, so "/health", "/healthz" and "/health/ready" are all skipped.
                options.Filter = context => !IsHealthCheckPath(context.Request.Path);
            }

            // Both flags are assigned on every call, so a configured "false" explicitly turns
            // these features off.
            options.EnableAspNetCoreSignalRSupport = instrumentSignalR;
            options.EnableRazorComponentsSupport = instrumentRazorComponents;
        }

        void ConfigureEfCoreInstrumentation(EntityFrameworkInstrumentationOptions options)
        {
            if (filterEventBoxPollingSql)
            {
                // 只过滤事件箱轮询 SQL 的 Span，避免监控被轮询噪声淹没
                options.Filter = (_, command) => !IsEventBoxPollingSql(command);
            }
        }

        MetricStreamConfiguration? CreateCardinalityLimitView(Instrument instrument)
        {
            // Repeats the exclusion check so this view never matches an instrument that the Drop
            // view already excludes.
            return !IsExcludedMetric(instrument.Name, excludedMetrics)
                ? new MetricStreamConfiguration { CardinalityLimit = metricCardinalityLimit }
                : null;
        }
    }

    /// <summary>选择此信号（追踪或指标）的 OTLP 端点：优先信号专属配置（配置 > 环境变量），回退到统一端点（配置 > 环境变量）。</summary>
    private static string? ResolveSignalEndpoint(
         string? configSignalEndpoint,
         string? envSignalEndpoint,
         string? configEndpoint,
         string? envEndpoint,
         bool useHttpProtobuf,
         string signalPath)
    {
        // A signal-specific value wins over the shared endpoint and is returned verbatim. No
        // signal path is appended, even for http/protobuf.
        var signalEndpoint = !string.IsNullOrWhiteSpace(configSignalEndpoint)
            ? configSignalEndpoint
            : envSignalEndpoint;
        if (!string.IsNullOrWhiteSpace(signalEndpoint))
        {
            return signalEndpoint;
        }

        var baseEndpoint = !string.IsNullOrWhiteSpace(configEndpoint)
            ? configEndpoint
            : envEndpoint;

        // Returns null when nothing applies to this signal. For example, with only MetricsEndpoint
        // set, the trace exporter is still added but gets no explicit endpoint.
        if (string.IsNullOrWhiteSpace(baseEndpoint))
        {
            return null;
        }

        return useHttpProtobuf
            ? AppendSignalPath(baseEndpoint, signalPath)
            : baseEndpoint;
    }

    /// <summary>OTLP/HTTP 规范：每个信号使用独立的 URL 路径（/v1/traces、/v1/metrics），否则接收端会返回 404。</summary>
    private static string AppendSignalPath(string baseUrl, string signalPath)
    {
        var normalized = baseUrl.TrimEnd('/');
        return normalized.EndsWith(signalPath, StringComparison.OrdinalIgnoreCase)
            ? normalized
            : $"{normalized}/{signalPath}";
    }

    private static void EnsureOtlpDiagnosticsListener()
    {
        lock (DiagnosticsSyncRoot)
        {
            // The static field keeps the listener alive and subscribed for the rest of the
            // process.
            otlpDiagnosticsListener ??= new OtlpDiagnosticsListener();
        }
    }

    /// <summary>按配置组装采样器：支持官方标准环境变量 OTEL_TRACES_SAMPLER（父基/全开/全关），并可叠加按 Span 名称前缀的排除。</summary>
    private static Sampler ResolveSampler(string? samplerSetting, double ratio, string[] excludedSpanNamePrefixes)
    {
        // 未显式指定时用父基采样（ParentBased）+ 比例采样（TraceIdRatioBased）组合；显式指定 always_on/always_off 时不论父级状态一律采样/全关闭
        Sampler inner = string.Equals(samplerSetting, "always_on", StringComparison.OrdinalIgnoreCase)
            ? new AlwaysOnSampler()
            : string.Equals(samplerSetting, "always_off", StringComparison.OrdinalIgnoreCase)
                ? new AlwaysOffSampler()
                : new ParentBasedSampler(new TraceIdRatioBasedSampler(ratio));

        // The exclusion wrapper is always outermost, so a name match drops the span before the
        // inner sampler is consulted. Example: ratio 0.25 with no sampler setting samples about a
        // quarter of root traces, and child spans follow their parent's decision.
        return excludedSpanNamePrefixes.Length > 0
            ? new ExcludedSpanNameSampler(inner, excludedSpanNamePrefixes)
            : inner;
    }

    /// <summary>
    /// 按 Span 名称前缀丢弃 Span（不区分大小写），未命中时交给内层采样器决定。
    /// </summary>
    private sealed class ExcludedSpanNameSampler : Sampler
    {
        private readonly Sampler inner;
        private readonly string[] excludedPrefixes;

        public ExcludedSpanNameSampler(Sampler inner, string[] excludedPrefixes)
        {
            this.inner = inner;
            this.excludedPrefixes = excludedPrefixes;
        }

        public override SamplingResult ShouldSample(in SamplingParameters samplingParameters)
        {
            var name = samplingParameters.Name;
            // A null or empty span name skips the prefix checks. SplitAndTrim never yields an
            // empty prefix, which would otherwise match every name.
            if (!string.IsNullOrEmpty(name))
            {
                foreach (var prefix in excludedPrefixes)
                {
                    if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // The Drop result carries no attributes, and the first matching prefix
                        // ends the loop.
                        return new SamplingResult(SamplingDecision.Drop);
                    }
                }
            }

            return inner.ShouldSample(samplingParameters);
        }
    }

    private static string[] SplitAndTrim(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        // Example: " a , ;b;; " splits into [" a ", " ", "b"]. Whitespace-only pieces survive
        // RemoveEmptyEntries, so they are trimmed to empty and removed by FindAll, giving ["a",
        // "b"].
        var parts = value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < parts.Length; index++)
        {
            parts[index] = parts[index].Trim();
        }

        return Array.FindAll(parts, static part => part.Length > 0);
    }

    /// <summary>
    /// An empty path has no value and is never treated as a health check. The prefix test also
    /// matches paths such as "/healthcheck".
    /// </summary>
    private static bool IsHealthCheckPath(PathString path) =>
        path.HasValue && path.Value!.StartsWith("/health", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 识别事件箱（Outbox/Inbox）的轮询 SQL：以 SELECT 开头且涉及 EventOutbox 或 EventInbox 表。
    /// </summary>
    private static bool IsEventBoxPollingSql(IDbCommand command)
    {
        // Any exception from reading CommandText is treated as "not polling", so the span is kept
        // rather than the query failing.
        string? commandText;
        try
        {
            commandText = command.CommandText;
        }
        catch
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(commandText))
        {
            return false;
        }

        // Leading whitespace is ignored, and only SELECT statements qualify. UPDATE or DELETE
        // statements against the event tables are still traced.
        var trimmed = commandText.TrimStart();
        if (!trimmed.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // 同时涉及事件箱表：只过滤事件箱的轮询 SQL，不误伤业务数据库中的其他查询
        return trimmed.Contains("EventOutbox", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("EventInbox", StringComparison.OrdinalIgnoreCase);
    }

    private static double ParseRatio(string? value)
    {
        // The value is parsed with the invariant culture and without thousands separators. "0,5"
        // fails and falls back to 1, "1.5" is clamped to 1, "-0.2" to 0, and null means full
        // sampling.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            return Math.Clamp(parsed, 0, 1);
        }

        return 1;
    }

    /// <summary>按通配形式（前缀* 或精确名）判断指标名是否被 ExcludeMetrics 指定。</summary>
    private static bool IsExcludedMetric(string? instrumentName, string[] excludedRules)
    {
        if (string.IsNullOrEmpty(instrumentName))
        {
            return false;
        }

        foreach (var rule in excludedRules)
        {
            // A trailing * is a case-insensitive prefix rule: "http.server.*" matches
            // "http.server.request.duration", and "*" alone matches every instrument. Any other
            // rule must equal the whole name.
            if (rule.EndsWith('*'))
            {
                var prefix = rule[..^1];
                if (instrumentName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            else if (string.Equals(instrumentName, rule, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
