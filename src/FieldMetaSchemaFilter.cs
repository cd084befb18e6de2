/*
 * Swashbuckle schema filter that, for schemas generated from a property or field, appends the
 * description built from that member's metadata and sets its example. Examples are stored as text
 * and converted to a JSON node that matches the member's type, so numbers and booleans appear
 * unquoted.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Oblalix.Shared.Hosting.AspNetCore;

/// <summary>
/// 为 Swashbuckle/Apifox 的 OpenAPI schema 补齐字段注释和示例。
/// </summary>
public class FieldMetaSchemaFilter : ISchemaFilter
{
    public void Apply(IOpenApiSchema schema, SchemaFilterContext context)
    {
        // Schemas for whole types carry no MemberInfo and are skipped.
        if (context.MemberInfo is null || schema is not OpenApiSchema target)
        {
            return;
        }

        var description = SwaggerFieldMetadataReader.BuildDescription(context.MemberInfo);
        if (!string.IsNullOrWhiteSpace(description))
        {
            target.Description = string.IsNullOrWhiteSpace(target.Description)
                ? description
                : target.Description + Environment.NewLine + description;
        }

        var example = SwaggerFieldMetadataReader.GetExampleValue(context.MemberInfo);
        if (!string.IsNullOrWhiteSpace(example))
        {
            target.Example = ToJsonNode(context.Type, example);
        }
    }

    private static JsonNode ToJsonNode(Type type, string raw)
    {
        // Nullable<T> is unwrapped, so int? converts just like int.
        var target = Nullable.GetUnderlyingType(type) ?? type;
        // bool.TryParse is case-insensitive, so "True" and "false" both become JSON booleans.
        if (target == typeof(bool) && bool.TryParse(raw, out var booleanValue))
        {
            return JsonValue.Create(booleanValue)!;
        }

        if (target == typeof(int) || target == typeof(long) || target == typeof(short) || target == typeof(byte))
        {
            // Every integer kind parses as long, so "42" becomes the number 42; text that fails,
            // such as "abc", falls through and stays a string.
            if (long.TryParse(raw, out var integerValue))
            {
                return JsonValue.Create(integerValue)!;
            }
        }

        if (target == typeof(decimal) || target == typeof(double) || target == typeof(float))
        {
            // Invariant culture makes "3.14" parse the same on any server locale.
            if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalValue))
            {
                return JsonValue.Create(decimalValue)!;
            }
        }

        return JsonValue.Create(raw)!;
    }
}
