/*
 * Startup module of the example host: it applies the shared host setup, API versioning and
 * conventional controllers for this assembly, then configures Swagger with or without OAuth and
 * adds MVC controllers.
 */
using Oblalix.Shared.Hosting.AspNetCore;
using Volo.Abp.Modularity;

namespace Oblalix.Example.Host;

[DependsOn(typeof(TelvofenSharedHostingAspNetCoreModule))]
public class ExampleHostModule : AbpModule
{
    public const string ApiTitle = "Oblalix 示例接口";

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.AddSharedHostConfigurations();
        ApiVersioningConfigurationHelper.Configure(context);
        ConventionalControllersConfigurationHelper.Configure(context, typeof(ExampleHostModule).Assembly, "example", "Example");

        // A missing or blank authority picks plain Swagger; the tests show ConfigureWithAuth
        // throws on a blank one.
        if (string.IsNullOrWhiteSpace(context.Services.GetConfiguration()[SwaggerConfigurationHelper.AuthorityConfigKey]))
        {
            SwaggerConfigurationHelper.Configure(context, ApiTitle);
        }
        else
        {
            SwaggerConfigurationHelper.ConfigureWithAuth(context, new Dictionary<string, string> { ["ExampleService"] = "示例服务" }, ApiTitle);
        }

        context.Services.AddControllers();
    }
}
