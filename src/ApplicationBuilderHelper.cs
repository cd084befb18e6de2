/*
 * Creates the web host for a given ABP startup module: an optional, reloadable secrets JSON file,
 * Autofac and Serilog, then the module tree's service registration, returning a built but not yet
 * started application.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Volo.Abp;

namespace Oblalix.Shared.Hosting.AspNetCore;

public static class ApplicationBuilderHelper
{
    public static async Task<WebApplication> BuildApplicationAsync<TStartupModule>(string[] args) where TStartupModule : Volo.Abp.Modularity.IAbpModule
    {
        // 解决测试问题，开启这个开关之后不会校验时间
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        var builder = WebApplication.CreateBuilder(args);

        builder.Host.AddAppSettingsSecretsJson(true, true, "appsettings.secrets.json")
            .UseAutofac()
            .UseSerilog(); // 前提 nuget 安装 Volo.Abp.AspNetCore.Serilog

        // Must complete before Build(), because the service collection can no longer change once
        // the application is built.
        await builder.AddApplicationAsync<TStartupModule>();

        return builder.Build();
    }
}
