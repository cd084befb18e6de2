/*
 * Plain settable properties read by a Swagger operation filter; the tests show Description,
 * Number, Module and Owner become description lines, and that Deprecated or a Deprecated stability
 * marks the operation deprecated.
 */
using System;

namespace Oblalix.Net.Core;

/// <summary>
/// 接口元数据：说明、编号、模块、负责人、版本、稳定性与示例，由 Swagger 过滤器写入文档。
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = true)]
public class ApiMetadataAttribute : Attribute
{
    public string? Description { get; set; }

    public string? Number { get; set; }

    public string? Module { get; set; }

    public string? Owner { get; set; }

    public string? Version { get; set; }

    public ApiMethodStability Stability { get; set; } = ApiMethodStability.Normal;

    public string? DeprecationMessage { get; set; }

    public bool Deprecated { get; set; }

    /// <summary>请求示例，JSON 或普通文本。</summary>
    public string? ExampleRequest { get; set; }

    /// <summary>响应示例，JSON 或普通文本。</summary>
    public string? ExampleResponse { get; set; }
}
