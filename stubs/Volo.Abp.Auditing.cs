// Stand-in for Volo.Abp.Auditing, which no registry here serves: the options that the library sets.
namespace Volo.Abp.Auditing;

public class AbpAuditingOptions
{
    public bool IsEnabled { get; set; } = true;
}
