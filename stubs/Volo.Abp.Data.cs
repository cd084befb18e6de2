// Stand-in for Volo.Abp.Data, which no registry here serves: the module and the shared table prefix.
using Volo.Abp.Modularity;

namespace Volo.Abp.Data;

public class AbpDataModule : AbpModule
{
}

public static class AbpCommonDbProperties
{
    public static string DbTablePrefix { get; set; } = "Abp";
}
