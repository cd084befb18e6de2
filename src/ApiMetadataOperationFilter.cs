/*
 * Swashbuckle operation filter that enriches each operation from reflection metadata. Query and
 * route parameters without a description get one from a matching public property on any of the
 * action's parameter types, and this runs even when the method has no ApiMetadataAttribute. When
 * that attribute is present, its fields are folded into the summary and description, it can mark
 * the operation deprecated, and its JSON example strings are parsed and placed on the request body
 * and on every 2xx response.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using Oblalix.Net.Core;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Oblalix.Shared.Hosting.AspNetCore;

public class ApiMetadataOperationFilter : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        ApplyParameterDescriptions(operation, context);

        var meta = context.MethodInfo.GetCustomAttributes(inherit: true)
            .OfType<ApiMetadataAttribute>().FirstOrDefault();
        if (meta is null)
        {
            return;
        }

        ApplyDescription(operation, meta);
        ApplyDeprecation(operation, meta);
        ApplyExamples(operation, meta);
    }

    private static void ApplyDescription(OpenApiOperation operation, ApiMetadataAttribute meta)
    {
        // The summary takes the metadata description only when empty, so an existing summary wins;
        // the description is still repeated as the first line of the body text below.
        if (string.IsNullOrWhiteSpace(operation.Summary) && !string.IsNullOrWhiteSpace(meta.Description))
        {
            operation.Summary = meta.Description.Trim();
        }

        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(meta.Description))
        {
            lines.Add(meta.Description.Trim());
        }
        SwaggerFieldMetadataReader.AddLine(lines, "接口编号", meta.Number);
        SwaggerFieldMetadataReader.AddLine(lines, "所属模块", meta.Module);
        SwaggerFieldMetadataReader.AddLine(lines, "负责人", meta.Owner);
        SwaggerFieldMetadataReader.AddLine(lines, "接口版本", meta.Version);
        // Normal stability is left out so ordinary endpoints get no extra line; any other value is
        // written by its enum name.
        if (meta.Stability != ApiMethodStability.Normal)
        {
            SwaggerFieldMetadataReader.AddLine(lines, "稳定性", meta.Stability.ToString());
        }
        SwaggerFieldMetadataReader.AddLine(lines, "废弃说明", meta.DeprecationMessage);
        if (lines.Count == 0)
        {
            return;
        }

        var extra = string.Join("\n", lines);
        // An existing description is kept and the metadata block appended after a blank line.
        // Example: description "Gets a user" plus lines "A" and "B" gives "Gets a user", an empty
        // line, then "A\nB".
        operation.Description = string.IsNullOrWhiteSpace(operation.Description)
            ? extra
            : operation.Description + Environment.NewLine + Environment.NewLine + extra;
    }

    private static void ApplyDeprecation(OpenApiOperation operation, ApiMetadataAttribute meta)
    {
        // Either the Deprecated flag or a Deprecated stability is enough; nothing here ever clears
        // an operation already marked deprecated.
        if (meta.Deprecated || meta.Stability == ApiMethodStability.Deprecated)
        {
            operation.Deprecated = true;
        }
    }

    private static void ApplyExamples(OpenApiOperation operation, ApiMetadataAttribute meta)
    {
        ApplyRequestExample(operation.RequestBody?.Content, meta.ExampleRequest);

        if (operation.Responses is null)
        {
            return;
        }

        foreach (var (statusCode, response) in operation.Responses)
        {
            // Status codes are string keys, so "200", "201" and "2XX" all receive the example
            // while "default", "400" and "500" keep theirs.
            if (!statusCode.StartsWith('2'))
            {
                continue;
            }

            ApplyResponseExample(response, meta.ExampleResponse);
        }
    }

    private static void ApplyRequestExample(IDictionary<string, OpenApiMediaType>? content, string? json)
    {
        if (content is null || content.Count == 0 || string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        // One parsed node is assigned to every media type, so all of them reference the same
        // instance.
        var example = ParseExample(json);
        foreach (var media in content.Values)
        {
            media.Example = example;
        }
    }

    private static void ApplyResponseExample(IOpenApiResponse response, string? json)
    {
        // Only concrete OpenApiResponse objects are edited; any other IOpenApiResponse
        // implementation is left untouched.
        if (string.IsNullOrWhiteSpace(json) || response is not OpenApiResponse target)
        {
            return;
        }

        var example = ParseExample(json);
        // A success response with no content gets an application/json entry created so the example
        // still appears.
        if (target.Content is null || target.Content.Count == 0)
        {
            target.Content = new Dictionary<string, OpenApiMediaType>
            {
                ["application/json"] = new OpenApiMediaType { Example = example }
            };

            return;
        }

        foreach (var media in target.Content.Values)
        {
            media.Example = example;
        }
    }

    private static JsonNode ParseExample(string value)
    {
        // Valid JSON becomes its parsed node; text that fails to parse, such as plain ok, becomes
        // a JSON string value instead of throwing.
        try
        {
            return JsonNode.Parse(value)!;
        }
        catch
        {
            return JsonValue.Create(value)!;
        }
    }

    private static void ApplyParameterDescriptions(OpenApiOperation operation, OperationFilterContext context)
    {
        if (operation.Parameters is null || operation.Parameters.Count == 0)
        {
            return;
        }

        // The types of all action parameters are searched, so a property on a complex query DTO
        // can document a flattened query parameter.
        var parameterTypes = context.MethodInfo.GetParameters()
            .Select(p => p.ParameterType)
            .ToArray();

        foreach (var parameter in operation.Parameters)
        {
            // Parameters that already have a description, or have no name, are left as they are.
            if (!string.IsNullOrWhiteSpace(parameter.Description) || string.IsNullOrWhiteSpace(parameter.Name))
            {
                continue;
            }

            foreach (var type in parameterTypes)
            {
                var property = FindProperty(type, parameter.Name);
                if (property is null)
                {
                    continue;
                }

                var description = SwaggerFieldMetadataReader.BuildDescription(property);
                if (!string.IsNullOrWhiteSpace(description))
                {
                    parameter.Description = description;
                    // The first property that yields a non-blank description wins; a match without
                    // metadata keeps searching the later parameter types.
                    break;
                }
            }
        }
    }

    private static PropertyInfo? FindProperty(Type type, string parameterName)
    {
        // Only public instance properties are considered. Matching is case-insensitive and ignores
        // underscores and hyphens, e.g. parameter "page_size" normalizes to "pagesize" and matches
        // property PageSize.
        var normalized = Normalize(parameterName);
        return type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(p => string.Equals(p.Name, parameterName, StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(Normalize(p.Name), normalized, StringComparison.OrdinalIgnoreCase));
    }

    private static string Normalize(string name) => name.Replace("_", string.Empty).Replace("-", string.Empty);
}
