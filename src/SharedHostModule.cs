/*
 * ABP module that, when Redis:Configuration is set, connects to Redis while services are
 * configured and stores ASP.NET Core data protection keys there under a fixed key, so every
 * instance and restart shares the same key ring. The fixed application name lets other apps using
 * that name and key ring read each other's protected data. A blank setting or a failed connection
 * only prints a console message and returns without registering Redis key storage.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Autofac;
using Volo.Abp.Data;
using Volo.Abp.Modularity;

namespace Oblalix.Shared.Hosting.AspNetCore;

[DependsOn(
    typeof(AbpAutofacModule),
    typeof(AbpDataModule)
)]
public class SharedHostModule : AbpModule
{
   public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        ConfigureDataProtection(context, configuration);
    }

    private void ConfigureDataProtection(
    ServiceConfigurationContext context,
    Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // 配置缓存（同时用于 DataProtection 密钥持久化）
        var redisConfig = configuration["Redis:Configuration"];
        if (string.IsNullOrWhiteSpace(redisConfig))
        {
            System.Console.WriteLine("没有有效的缓存配置");
            return;
        }
        try
        {
            // Connect blocks during startup and throws when Redis cannot be reached, which the
            // catch below turns into a warning.
            var redis = StackExchange.Redis.ConnectionMultiplexer.Connect(redisConfig);
            context.Services.AddDataProtection()
                .PersistKeysToStackExchangeRedis(redis, "Telvofen:TelvofenService-Protection-Keys")
                .SetApplicationName("OblalixSharedAuth");
        }
        catch (System.Exception ex)
        {
            System.Console.WriteLine($"WARN: Failed to configure Redis DataProtection: {ex.Message}");
            // Fall back to default local keys - this may cause auth issues across restarts
        }
    }
}
