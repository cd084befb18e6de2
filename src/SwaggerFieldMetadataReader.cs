using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Oblalix.Net.Core;

namespace Oblalix.Shared.Hosting.AspNetCore;

/// <summary>
/// Swagger 字段元数据读取工具 · 把 <see cref="DisplayAttribute"/> 的 Description
/// 与 <see cref="FieldMetaAttribute"/>（值出处 / 提示 / 备注 / 示例值）转成 Swagger 元数据。
///
/// 分工：
/// 1. <see cref="BuildDescription"/> → Schema.Description
/// 2. <see cref="GetExampleValue"/> → Schema.Example
/// </summary>
internal static class SwaggerFieldMetadataReader
{
    /// <summary>
    /// Description + 值出处 / 提示 / 备注 逐行拼接成 Swagger 可渲染的 description；无内容时返回 null。
    /// </summary>
    public static string? BuildDescription(MemberInfo member)
    {
        var display = member.GetCustomAttributes(inherit: true).OfType<DisplayAttribute>().FirstOrDefault();
        var meta = member.GetCustomAttributes(inherit: true).OfType<FieldMetaAttribute>().FirstOrDefault();
        var lines = new List<string>();

        // Only the first DisplayAttribute counts, and its description always comes before the
        // labelled lines.
        if (!string.IsNullOrWhiteSpace(display?.Description)) lines.Add(display!.Description!.Trim());
        AddLine(lines, "值出处", meta?.ValueOrigin);
        AddLine(lines, "提示", meta?.Tooltip);
        AddLine(lines, "备注", meta?.Remark);

        // Lines are joined with "\n", so Description "Order ID" plus Tooltip "from cart" gives
        // "Order ID\n*提示*：from cart"; null leaves Schema.Description unset.
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    /// <summary>从 <see cref="FieldMetaAttribute.ExampleValue"/> 读取示例值；未配置时返回 null。</summary>
    public static string? GetExampleValue(MemberInfo member)
    {
        return member.GetCustomAttributes(inherit: true)
            .OfType<FieldMetaAttribute>()
            .FirstOrDefault()?.ExampleValue;
    }

    public static void AddLine(List<string> lines, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            // The label is wrapped in asterisks for Markdown emphasis and followed by a full-width
            // colon. Blank values add no line.
            lines.Add($"*{label}*：{value.Trim()}");
        }
    }
}
