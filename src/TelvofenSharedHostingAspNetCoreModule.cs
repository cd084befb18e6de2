/*
 * Top-level ABP hosting module whose DependsOn list brings in the shared hosting, data-protection,
 * foundation server, Swagger, Serilog and auditing modules, which ABP configures before this one;
 * its own service step only registers OpenTelemetry through the shared helper.
 */
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.AspNetCore.Serilog;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Swashbuckle;
using Microsoft.Extensions.DependencyInjection;

namespace Oblalix.Shared.Hosting.AspNetCore;

[DependsOn(
     typeof(Oblalix.Shared.Hosting.TelvofenSharedHostingModule),
    typeof(SharedHostModule),
    typeof(Oblalix.Web.Foundation.Server.FoundationServerModule),
    typeof(AbpSwashbuckleModule),


    typeof(AbpAspNetCoreSerilogModule),
     typeof(Oblalix.Shared.Auditing.OblalixSharedAuditingModule)

)]
public class TelvofenSharedHostingAspNetCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        OpenTelemetryConfigurationHelper.Configure(context);
    }

}
