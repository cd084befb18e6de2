/*
 * Swashbuckle operation filter that adds an x-apifox-folder extension to every generated
 * operation, naming the folder it should be filed under. The folder is chosen in priority order:
 * the Path of an ApiCatalogAttribute on the action method, then one on the method's declaring
 * class, then "Tags/" plus the operation's first tag, and finally the fixed fallback folder.
 */
using System.Linq;
using Microsoft.OpenApi;
using Oblalix.Net.Core;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Oblalix.Shared.Hosting.AspNetCore;

/// <summary>
/// 为 Swagger/Apifox 输出分类提示。
/// 类或方法上的 [ApiCatalog] 会写入 x-apifox-folder，便于 Apifox 识别文件夹。
/// 没有标记时，按第一个标签写入文件夹，没有标签则使用默认文件夹。
/// </summary>
public class ApiCatalogOperationFilter : IOperationFilter
{
    private const string FolderExtensionKey = "x-apifox-folder";
    private const string FallbackFolder = "others/initial";

    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        var folder = ResolveFolder(operation, context);
        operation.AddExtension(FolderExtensionKey, new JsonNodeExtension(System.Text.Json.Nodes.JsonValue.Create(folder)!));
    }

    private static string ResolveFolder(OpenApiOperation operation, OperationFilterContext context)
    {
        var methodCatalog = context.MethodInfo
            .GetCustomAttributes(inherit: true)
            .OfType<ApiCatalogAttribute>()
            .FirstOrDefault();
        // A blank or whitespace Path counts as no catalog, so it falls through to the class
        // attribute instead of producing an empty folder.
        if (!string.IsNullOrWhiteSpace(methodCatalog?.Path))
        {
            return methodCatalog.Path;
        }

        var classCatalog = context.MethodInfo.DeclaringType?
            .GetCustomAttributes(inherit: true)
            .OfType<ApiCatalogAttribute>()
            .FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(classCatalog?.Path))
        {
            return classCatalog.Path;
        }

        var tag = operation.Tags?.FirstOrDefault()?.Name;
        // Example: first tag "Order" gives "Tags/Order"; no tags, or a first tag with a blank
        // name, gives "others/initial".
        return string.IsNullOrWhiteSpace(tag) ? FallbackFolder : "Tags/" + tag;
    }
}
