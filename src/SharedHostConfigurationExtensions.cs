/*
 * Shared service-registration defaults that hosts apply through AddSharedHostConfigurations, which
 * calls each Configure method once and returns the service collection. They cover supported
 * languages and request cultures, a configuration-driven default CORS policy, anti-forgery cookie
 * settings, gRPC, forwarded headers from a reverse proxy, auditing and ABP claim mapping. Each
 * helper is public and chainable on its own, and the option lambdas run when their options are
 * first resolved, not at registration.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Globalization;
using System.Linq;
using Volo.Abp;
using Volo.Abp.Auditing;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;

namespace Oblalix.Shared.Hosting.AspNetCore;

public static class SharedHostConfigurationExtensions
{
    public static IServiceCollection AddSharedHostConfigurations(this ServiceConfigurationContext context)
    {
        var services = context.Services;
        var configuration = services.GetConfiguration();

        ConfigureLocalization(services);
        ConfigureCors(services, configuration);
        ConfigureUnitOfWork(services);
        ConfigureAntiForgery(services);
        ConfigureGrpc(services);
        ConfigureForwardedHeaders(services);
        ConfigureAuditing(services);
        services.TransformAbpClaims();
        return services;
    }

    public static IServiceCollection ConfigureLocalization(this IServiceCollection services)
    {
        // Configure AbpLocalizationOptions
        services.Configure<AbpLocalizationOptions>(options =>
        {
            // zh-CN and zh-Hans are both listed so either language tag maps to Simplified Chinese.
            options.Languages.Add(new LanguageInfo("zh-CN", "zh-CN", "简体中文"));
            options.Languages.Add(new LanguageInfo("zh-Hans", "zh-Hans", "简体中文"));
            options.Languages.Add(new LanguageInfo("en", "en", "English"));
        });

        // Configure RequestLocalizationOptions
        services.Configure<RequestLocalizationOptions>(options =>
        {
            var supportedCultures = new[]
            {
                new CultureInfo("zh-CN"),
                new CultureInfo("zh-Hans"),
                new CultureInfo("en")
            };
            // Requests whose culture matches none of the three supported cultures fall back to
            // zh-CN.
            options.DefaultRequestCulture = new Microsoft.AspNetCore.Localization.RequestCulture("zh-CN");
            options.SupportedCultures = supportedCultures;
            options.SupportedUICultures = supportedCultures;
        });

        return services;
    }

    public static IServiceCollection ConfigureCors(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddCors(options =>
        {
            options.AddDefaultPolicy(builder =>
            {
                // This is read inside the policy callback, so a missing App:CorsOrigins throws
                // when the CORS options are built, not when services are registered.
                var corsOrigins = configuration["App:CorsOrigins"] ?? throw new InvalidOperationException("缺少配置项 App:CorsOrigins。");
                builder
                    .WithOrigins(
                        corsOrigins.Split(",", StringSplitOptions.RemoveEmptyEntries)
                                   .Select(o => o.Trim().RemovePostFix("/"))
                                   .ToArray()
                    )
                    .SetIsOriginAllowedToAllowWildcardSubdomains()
                    .AllowAnyHeader()
                    .AllowAnyMethod()
                    .AllowCredentials()
                    .WithAbpExposedHeaders();
            });
        });
        return services;
    }

    public static IServiceCollection ConfigureUnitOfWork(this IServiceCollection services)
    {
        services.Configure<Volo.Abp.Uow.AbpUnitOfWorkDefaultOptions>(options =>
        {
        });
        return services;
    }

    public static IServiceCollection ConfigureAntiForgery(this IServiceCollection services)
    {
        services.Configure<Volo.Abp.AspNetCore.Mvc.AntiForgery.AbpAntiForgeryOptions>(options =>
        {
            //关闭 防伪造令牌
            options.AutoValidate = false;
            // These settings still shape the token cookie ABP issues; Always means the cookie is
            // only sent over HTTPS.
            options.TokenCookie.SameSite = SameSiteMode.Lax;
            options.TokenCookie.SecurePolicy = CookieSecurePolicy.Always;
        });
        return services;
    }

    public static IServiceCollection ConfigureGrpc(this IServiceCollection services)
    {
        services.AddGrpc(options =>
        {
            // Exception messages are returned in the gRPC status sent to the client.
            options.EnableDetailedErrors = true;
        });
        return services;
    }

    public static IServiceCollection ConfigureForwardedHeaders(this IServiceCollection services)
    {
        services.Configure<ForwardedHeadersOptions>(options =>
        {
            // Scheme, host and client IP are taken from the X-Forwarded-* headers.
            options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedHost | ForwardedHeaders.XForwardedProto;
            // With both lists empty, forwarded headers are accepted from any sender; ForwardLimit
            // 1 means only the last entry of each header is applied.
            options.KnownProxies.Clear();      // 清除默认的本地回环地址
            options.KnownIPNetworks.Clear();   // 清除默认的已知网络
            options.ForwardLimit = 1;           // 只信任直接代理的一个转发头
        });
        return services;
    }

    public static IServiceCollection ConfigureAuditing(this IServiceCollection services)
    {
        services.Configure<AbpAuditingOptions>(options =>
        {
            // 关闭审计
            options.IsEnabled = false;
        });
        return services;
    }
}
