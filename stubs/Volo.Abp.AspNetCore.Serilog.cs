// Stand-in for Volo.Abp.AspNetCore.Serilog, which no registry here serves: the module the host depends on.
using Volo.Abp.Modularity;

namespace Volo.Abp.AspNetCore.Serilog;

public class AbpAspNetCoreSerilogModule : AbpModule
{
}
