/*
 * Builds the process-wide static Serilog logger. It sets a Warning floor with per-namespace
 * overrides and adds the application name and the current Activity's trace ids. Output goes
 * asynchronously to hourly-rolling text and JSON files and the console, plus an OTLP sink when an
 * OTLP endpoint variable is set. Until this runs, anything written through Log goes to Serilog's
 * default silent logger.
 */
using System.Collections.Generic;
using Serilog;
using Serilog.Enrichers.Span;
using Serilog.Events;
using Serilog.Formatting.Compact;
using Serilog.Sinks.OpenTelemetry;
using System;
using Volo.Abp.Data;

namespace Oblalix.Shared.Hosting.AspNetCore;
/// <summary>
/// 日志基础设施统一初始化（文件落盘 + 控制台 + 可选 OTLP 发送 + Activity 内联）：各宿主直接调用 <see cref="Configure"/>，
/// 日志量大的框架命名空间在此统一抑制。
/// </summary>
public static class SerilogConfigurationHelper
{
    public static void Configure(string applicationName)
    {
        // 统一设置 Abp 数据表前缀
        AbpCommonDbProperties.DbTablePrefix = "Sun";

        // Overrides match by source-context prefix, and the most specific one wins. "Microsoft"
        // covers all Microsoft.* categories, while Microsoft.Hosting.Lifetime is lowered to
        // Information so start and stop messages still appear.
        var loggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.Warning()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.AspNetCore.Hosting.Diagnostics", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.EntityFrameworkCore.Database.Command", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Hosting.Lifetime", LogEventLevel.Information)
            .MinimumLevel.Override("Yarp.ReverseProxy", LogEventLevel.Error)
            .MinimumLevel.Override("Volo.Abp.AspNetCore.Mvc.Client", LogEventLevel.Error)
            .MinimumLevel.Override("Volo.Abp.IdentityModel", LogEventLevel.Error)
            .MinimumLevel.Override("Volo.Abp.Validation.AbpValidationException", LogEventLevel.Error)
            .MinimumLevel.Override("System.Threading.Tasks.TaskCanceledException", LogEventLevel.Error)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("Application", applicationName ?? "")
            // 把当前 Activity 的 TraceId/SpanId 灌进 Serilog LogEvent，使本地 logs.txt 里的 [TraceId] 与链路追踪一致
            .Enrich.With(new ActivityEnricher())
            .WriteTo.Async(c => c.File(
                "Logs/logs.txt",
                fileSizeLimitBytes: 1073741824,
                shared: true,
                retainedFileCountLimit: 31,
                rollingInterval: RollingInterval.Hour,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] [{TraceId}] {Message:lj}{NewLine}{Exception}"))
            .WriteTo.Async(c => c.File(new RenderedCompactJsonFormatter(),
                "Logs/logs.json",
                fileSizeLimitBytes: 1073741824,
                shared: true,
                retainedFileCountLimit: 31,
                rollingInterval: RollingInterval.Hour))
            .WriteTo.Async(c => c.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"));

        // Only environment variables are read here, not configuration. The URL is used as given,
        // with no signal path appended.
        var otlpEndpoint = Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_LOGS_ENDPOINT");
        if (string.IsNullOrWhiteSpace(otlpEndpoint))
        {
            otlpEndpoint = Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_ENDPOINT");
        }

        if (!string.IsNullOrWhiteSpace(otlpEndpoint))
        {
            loggerConfiguration = loggerConfiguration.WriteTo.OpenTelemetry(options =>
            {
                options.Endpoint = otlpEndpoint;
                // 协议通过 OTEL_EXPORTER_OTLP_PROTOCOL 控制：值为 grpc 时用 gRPC，否则用 http/protobuf
                options.Protocol = string.Equals(
                    Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_PROTOCOL"),
                    "grpc",
                    StringComparison.OrdinalIgnoreCase)
                    ? OtlpProtocol.Grpc
                    : OtlpProtocol.HttpProtobuf;
                // service.name comes from applicationName, not from OpenTelemetry:ServiceName.
                options.ResourceAttributes = new Dictionary<string, object>
                {
                    ["service.name"] = applicationName
                };
                // OTLP 请求头，用于接收端需要授权请求头的场景（如多租户）
                var otlpHeaders = Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_HEADERS");
                if (!string.IsNullOrWhiteSpace(otlpHeaders))
                {
                    options.Headers = ParseOtlpHeaders(otlpHeaders);
                }
            });
        }

        Log.Logger = loggerConfiguration.CreateLogger();
    }

    /// <summary>
    /// OTEL_EXPORTER_OTLP_HEADERS 标准格式：key1=value1,key2=value2。
    /// </summary>
    private static IDictionary<string, string> ParseOtlpHeaders(string raw)
    {
        // Example: "a=1, b = x=y ,bad,=z" gives {a: "1", b: "x=y"}. "bad" has no '=' and "=z" has
        // an empty key, so both are skipped, and a repeated key keeps its last value.
        var dict = new Dictionary<string, string>();
        foreach (var pair in raw.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = pair.IndexOf('=');
            if (idx > 0)
            {
                dict[pair[..idx].Trim()] = pair[(idx + 1)..].Trim();
            }
        }

        return dict;
    }
}
