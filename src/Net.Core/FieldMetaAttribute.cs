/*
 * Per-property documentation data; the tests show ExampleValue is written typed when it parses as
 * the property's type, and as a string otherwise.
 */
using System;

namespace Oblalix.Net.Core;

/// <summary>
/// 字段元数据：值出处、提示、备注与示例值，由 Swagger 过滤器写入字段说明。
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class FieldMetaAttribute : Attribute
{
    public string? ValueOrigin { get; set; }

    public string? Tooltip { get; set; }

    public string? Remark { get; set; }

    public string? ExampleValue { get; set; }
}
