/*
 * Checks the Redis-backed data protection that the shared host sets up. Keys land in a shared
 * Redis list under a fixed application discriminator. A missing setting leaves data protection
 * unregistered and prints a console note, and an unreachable server only warns.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using Xunit;

namespace Oblalix.Shared.Hosting.AspNetCore.Tests;

/// <summary>Needs a redis-server on 127.0.0.1:6379, as .ci/run starts it.</summary>
public class DataProtectionTests
{
    private const string Redis = "127.0.0.1:6379";
    private const string KeysKey = "Telvofen:TelvofenService-Protection-Keys";

    [Fact]
    public async Task Keys_are_kept_in_redis_under_the_shared_name()
    {
        using var redis = await ConnectionMultiplexer.ConnectAsync(Redis);
        // Deletes the key list first, so the later length check proves this host wrote the keys.
        await redis.GetDatabase().KeyDeleteAsync(KeysKey);
        await using var host = TestSupport.StartExample(settings: ("Redis:Configuration", Redis));

        var protector = host.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("probe");
        // The round trip makes the key ring create a key, which the list length check below then
        // sees.
        Assert.Equal("secret", protector.Unprotect(protector.Protect("secret")));

        Assert.True(await redis.GetDatabase().ListLengthAsync(KeysKey) > 0);
        Assert.Equal("OblalixSharedAuth", host.Services.GetRequiredService<IOptions<DataProtectionOptions>>().Value.ApplicationDiscriminator);
    }

    [Fact]
    public void Without_redis_setting_it_says_so_and_adds_nothing()
    {
        var console = TestSupport.CaptureConsole(out var restoreConsole);
        var context = TestSupport.Context();
        using (restoreConsole)
        {
            new SharedHostModule().ConfigureServices(context);
        }

        Assert.Equal("没有有效的缓存配置", console.ToString().Trim());
        Assert.DoesNotContain(context.Services, d => d.ServiceType.Namespace!.StartsWith("Microsoft.AspNetCore.DataProtection"));
    }

    [Fact]
    public async Task Unreachable_redis_is_warned_about_and_the_host_still_starts()
    {
        var console = TestSupport.CaptureConsole(out var restoreConsole);
        using (restoreConsole)
        {
            // A free local port with a short connect timeout makes Redis fail quickly; the orders
            // request proves startup survived it.
            await using var host = TestSupport.StartExample(settings: ("Redis:Configuration", $"127.0.0.1:{TestSupport.FreePort()},connectTimeout=500"));
            (await host.CreateClient().GetAsync("/api/v1/orders")).EnsureSuccessStatusCode();
        }

        Assert.Contains("WARN: Failed to configure Redis DataProtection:", console.ToString());
    }
}
