/*
 * Registers an ABP option that exposes the application services in the given assembly as
 * conventional HTTP controllers, routed under the supplied root path and grouped under the
 * supplied remote service name.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.AspNetCore.Mvc.Conventions;
using Volo.Abp.Modularity;

namespace Oblalix.Shared.Hosting.AspNetCore;

public static class ConventionalControllersConfigurationHelper
{
    public static void Configure(
        ServiceConfigurationContext context,
        Assembly applicationAssembly,
        string rootPath,
        string remoteServiceName)
    {
        context.Services.Configure<AbpAspNetCoreMvcOptions>(options =>
        {
            options.ConventionalControllers.Create(applicationAssembly, controllerOptions =>
            {
                controllerOptions.RootPath = rootPath;
                controllerOptions.RemoteServiceName = remoteServiceName;
            });
        });
    }
}
