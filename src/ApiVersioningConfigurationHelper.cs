/*
 * Registers Asp.Versioning with a default version built from the major and minor arguments, used
 * whenever a request names no version, reads versions from a URL path segment, and reports
 * supported versions in response headers. The API explorer groups endpoints by a "v"-prefixed
 * version name for Swagger documents.
 */
using Microsoft.Extensions.DependencyInjection;
using Asp.Versioning;
using Asp.Versioning.ApiExplorer;
using Volo.Abp.Modularity;

namespace Oblalix.Shared.Hosting.AspNetCore;

public static class ApiVersioningConfigurationHelper
{
    public static void Configure(
        ServiceConfigurationContext context,
        int majorVersion = 1,
        int minorVersion = 0,
        bool substituteApiVersionInUrl = true)

    {
        // When substituteApiVersionInUrl is true, the version route parameter is replaced by the
        // concrete version in explored URLs instead of appearing as a parameter.
        context.Services.AddApiVersioning(options =>
        {
            // 设置默认版本（默认为 v1.0）
            options.DefaultApiVersion = new ApiVersion(majorVersion, minorVersion);
            // 当客户端未指定版本时，自动使用默认版本
            options.AssumeDefaultVersionWhenUnspecified = true;
            // 使用 URL 路径段读取版本号
            options.ApiVersionReader = new UrlSegmentApiVersionReader();

            // 可选：报告所有可用版本（在响应头中）
            options.ReportApiVersions = true;

        }).AddApiExplorer(options =>
        {
            // 配置版本化 API 浏览器（用于 Swagger 文档生成）
            options.GroupNameFormat = "'v'VVV"; // 格式化组名，如 v1.0
            // 是否替换 URL 中的版本参数
            options.SubstituteApiVersionInUrl = substituteApiVersionInUrl;
        });
    }
}
