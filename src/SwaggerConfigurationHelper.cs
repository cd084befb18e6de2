/*
 * Registers Swashbuckle generation with a shared setup, either plainly or through ABP's OAuth
 * helper, where the authority can come from configuration. Both paths use the same document
 * settings: every API is included, schema ids are full type names, the project XML comment files
 * are loaded, and the same operation and schema filters are attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;
using Volo.Abp.Modularity;
using OpenApiInfo = Microsoft.OpenApi.OpenApiInfo;

namespace Oblalix.Shared.Hosting.AspNetCore;

/// <summary>
/// 各宿主模块共用的 Swagger/OpenAPI 配置，统一输出 OpenAPI 定义、加载项目 XML 注释并挂载目录与元数据过滤器。
/// </summary>
public static class SwaggerConfigurationHelper
{
    /// <summary>配置 SwaggerGen，公共无认证版本入口。</summary>
    public static void Configure(ServiceConfigurationContext context, string apiTitle)
    {
        context.Services.AddSwaggerGen(options =>
        {
            options.SwaggerDoc("v1", new OpenApiInfo { Title = apiTitle, Version = "v1" });
            // Accepting every description puts all APIs into the single document.
            options.DocInclusionPredicate((docName, description) => true);
            // Full type names keep schema ids unique when two types in different namespaces share
            // a short name.
            options.CustomSchemaIds(type => type.FullName);
            // 加载运行目录下本团队程序集的 XML 注释，让文档拿到各接口的摘要
            IncludeProjectXmlComments(options);
            options.OperationFilter<ApiCatalogOperationFilter>();
            options.OperationFilter<ApiMetadataOperationFilter>();
            options.SchemaFilter<FieldMetaSchemaFilter>();
        });
    }

    /// <summary>配置带 OAuth2 的 Swagger 版本入口，用于需在 Swagger 中通过认证服务登录的宿主。</summary>
    public static void ConfigureWithAuth(ServiceConfigurationContext context, string authority,
        Dictionary<string, string> scopes, string apiTitle, string apiVersion = "v1", string apiName = "v1")
    {
        // The trailing arguments are the authorize and token paths handed to ABP's OAuth setup.
        AbpSwaggerGenServiceCollectionExtensions.AddAbpSwaggerGenWithOAuth(context.Services, authority, scopes, options =>
        {
            options.SwaggerDoc(apiName, new OpenApiInfo { Title = apiTitle, Version = apiVersion });
            options.DocInclusionPredicate((docName, description) => true);
            options.CustomSchemaIds(type => type.FullName);
            IncludeProjectXmlComments(options);
            options.OperationFilter<ApiCatalogOperationFilter>();
            options.OperationFilter<ApiMetadataOperationFilter>();
            options.SchemaFilter<FieldMetaSchemaFilter>();
        }, "/connect/myauthorize", "/connect/token");
    }

    /// <summary>认证服务地址的配置键。</summary>
    public const string AuthorityConfigKey = "AuthServer:Authority";

    /// <summary>当未配置 AuthServer:Authority 时向运维/开发者提示补齐该配置项。</summary>
    public const string MissingAuthorityMessage = "缺少配置 AuthServer:Authority（appsettings.json 中需配置认证服务地址）。";

    /// <summary>从配置读取 AuthServer:Authority 的带认证入口，缺失时抛出异常。一般宿主直接用这个。</summary>
    public static void ConfigureWithAuth(ServiceConfigurationContext context,
        Dictionary<string, string> scopes, string apiTitle, string apiVersion = "v1", string apiName = "v1")
    {
        // GetRequiredAuthority throws InvalidOperationException before anything is registered when
        // the authority is blank.
        ConfigureWithAuth(context, GetRequiredAuthority(context), scopes, apiTitle, apiVersion, apiName);
    }

    public static string GetRequiredAuthority(ServiceConfigurationContext context)
    {
        var authority = context.Services.GetConfiguration()[AuthorityConfigKey];
        if (string.IsNullOrWhiteSpace(authority))
        {
            throw new InvalidOperationException(MissingAuthorityMessage);
        }

        return authority;
    }

    /// <summary>
    /// 扫描运行目录下的 <c>*.xml</c>，只加载以 Oblalix. 或 Velmelix. 开头的本团队程序集注释，
    /// 将其中的 &lt;summary&gt; 注入 OpenAPI，第三方框架的注释不加载。
    /// </summary>
    private static void IncludeProjectXmlComments(SwaggerGenOptions options)
    {
        var baseDir = AppContext.BaseDirectory;
        if (!Directory.Exists(baseDir))
        {
            return;
        }

        // Only the top level of the base directory is searched; subdirectories are not.
        foreach (var xmlFile in Directory.EnumerateFiles(baseDir, "*.xml"))
        {
            var fileName = Path.GetFileName(xmlFile);
            // Files matching neither of the two project name prefixes are skipped, whatever their
            // case.
            if (!fileName.StartsWith("Oblalix.", StringComparison.OrdinalIgnoreCase)
                && !fileName.StartsWith("Velmelix.", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                // Each file is loaded on its own, so an exception from one file skips only that
                // file and the rest are still included.
                options.IncludeXmlComments(xmlFile, includeControllerXmlComments: true);
            }
            catch (Exception)
            {
                // XML 文件损坏或格式异常不应阻塞 Swagger 生成
            }
        }
    }
}
